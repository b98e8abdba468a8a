using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// Raven book: the mod's main window. Its pages (ravens, gifts, grow
    /// coat, dress coat, runes, fur rules) are drawn on a stage of their own
    /// by a separate camera into a render texture, which a raw image shows
    /// on top of the game's UI. The whole book is capped so it always fits
    /// the screen. Esc closes.
    /// </summary>
    internal static partial class RavenBook
    {
        // Older copy; 003_WeldaVex/src/RavenBook.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private const int RavensTab = 0, GiftsTab = 1, GrowTab = 2, OutfitTab = 3,
            RunesTab = 4, FitTab = 5;
        internal const string DiscordUrl = "https://discord.gg/example";

        // ---- stage / layout ---------------------------------------------
        private const float W = 1240f, H = 880f;
        private const float BookX = 20f, BookTop = 134f, BookW = 1200f, BookH = 680f;
        private const float TiltDeg = 8f;      // spine leans a touch off vertical
        private const float Perspective = 2200f;   // camera distance above the stage
        private const float PageBottom = 640f;
        // The hand palette, as hex.
        private const string GoldHex = "#E6C77C", GoldInkHex = "#7a5514",
            GoodHex = "#2f5a2a", BadHex = "#8E1E1E", MutedHex = "#8c7a5c",
            GreyHex = "#8C93A1", DimHex = "#6B7280", OkHex = "#9FD49F", QuirkHex = "#B48CE6";
        private const float OverH = 900f;      // the settings overlay keeps this height
        internal const string GivenKey = "RavenWatch_bookGiven";
        private const float ColumnW = 500f;
        private const float RowPerks = 26f, RowNorov = 46f, RowGifts = 32f, RowFoot = 20f, RowNext = 96f;
        private const float PopupW = 440f;
#endif
        private const float RowNorov = 46f;
        private const float RingH = 420f;
        // Older copy; 003_WeldaVex/src/RavenBook.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private const int NickRows = 2, NickCols = 3, NickPerPage = 6;
        private const string PGoodHex = "#2f5a2a";
        private const float GuideCardW = 560f, GuideViewMax = 440f;
        private const float EnvK = 0.72f, PaperK = 0.74f, PaperW = 840f, PaperH = 1120f, FoldY = 446f;
        private const float AppearTime = 0.35f, OpenTime = 1.35f, FoldTime = 0.28f;
        private const float NwW = 1240f, NwMidX = 318f, NwMidW = 566f, NwColTop = 40f, NwColH = 600f,
            NwOdinX = 900f, NwOdinW = 312f;
        private const float NwBowlX = 283f, NwBowlY = 268f, NwArcR = 216f, NwArcW = 9f;
        private const int NwCols = 15;
        private const float ArcSpan = 70f;
        private const int MailRuleH = 28;
        private const float MailTextSize = 19f;
        private const int GoldKind = 3;
        private const float TwW = 1000f, TwH = 660f;

        private static GameObject _root, _stage;   // UI layer in _stage, copied by _cam
        private static Camera _cam;
        private static RenderTexture _rt;          // exact fit, 4x, rebuilt on resize
        private static RawImage _view;             // the picture fills this, topmost
        private static Canvas _stageCanvas;        // on the stage: the camera's ruler
        private static CanvasScaler _scaler, _stageScaler;  // stage copies the mod's, so _stage is laid out like _root
        private static RectTransform _window, _book, _pages, _help, _tip, _tabsBar, _footer, _over;
        private static Image _chrome;          // page parchment
        private static TMP_Text _helpText, _tipText;
        private static RectTransform[] _tabs;  // per-tab rect inside _tabsBar
        private static Image[] _tabDots;
        private static TMP_FontAsset _gameFont;
        private static int _tab;                   // 0..5, see the tab constants
#endif
        private static string[] TabNames
        {
            get { return Lang.Arr(TabNamesSrc); }
        }

        // Behaviour
        // Older copy; 003_WeldaVex/src/RavenBook.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static string _capturing;          // non-null: next key becomes the PoD key
        private static float _nextRefresh;
        private static string _shown;              // last skin text drawn, redraw only on change
        private static KeyCode[] _captureKeys;
#endif

        // The turning of the pages.
        private static RectTransform _leaf;      // the sheet on the seam
        // Older copy; 003_WeldaVex/src/RavenBook.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static float[] _tabH;            // each slab's height last frame
        private static bool _barsAtOnce;         // nothing has turned yet: show a page at once
        private static GameObject _popup;        // confirm / rename box on top, or null

        // Outfits.
        private static bool? _feedFor;
        private static Vector2 _feedAt;
        private static bool _clicked;
        private static string _clickedOn;
        private static bool _growMunin, _dressMunin;
        private static string _editing;
        private static ItemDrop.ItemData _dressed;
        private static System.Action _nickYes;  // the open rename box's Add/OK, for Enter
        private static TMP_Text _fitLabel;
        private static RavenBookHover _hover;
        private static Vector2 _pointer;        // screen-pixel position the hover box anchors to
        private static float _tipRenew;
        private static RectTransform _tipIcons;
        private static RectTransform _guideCorner;

        // The sealed letter.
        private static GameObject _lwRoot;
        private static LState _lState;
        private static float _lAt, _lShown;
        private static Image _lDim;
        private static RectTransform _lClosed, _lSeal, _lHalfL, _lHalfR, _lOpen, _lTop;
        private static CanvasGroup _lClosedG, _lHalvesG, _lOpenG, _lWordsG;
        private static RawImage _lTopImg;
        private static LetterSealHover _lHover;

        // The nest-tending window.
        private static GameObject _nwRoot;
        private static RectTransform _nwPanel;
        private static NestView _nwAt;
        private static float _nwNext;
        private static bool _nwRefuseAsk;
        private static TMP_Text _nwWait;
        private static bool _nwB;
        private static float _nwF;
#endif
        private static Func<string> _nwTipFn;          // what the shared hover tip names on the window
        private static RectTransform _nwTip;
        private static TMP_Text _nwTipText;
        // Older copy; 003_WeldaVex/src/RavenBook.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static string _nwDragging;
        private static RectTransform _nwGhost;

        // Mail.
        private static RectTransform _mailCorner;
        private static Image _mailRing, _mailIcon;
        private static bool _mailUp;
        private static long _mTo;                 // the steam id on the row, 0 = none
        private static RectTransform _mToRow, _mDrop;
        private static bool _mListAsking;
        private static TMP_InputField _mField;
        private static TMP_Text _mCount;
        private static TMP_Text _mErr, _mPrice, _mCarrier;
        private static RectTransform _mKinds, _mWho, _mBody;
        private static LayoutElement _mBodyLe;
        private static float _mErrUntil;
        private static float _mStandAt;
        private static string _mStandWas;
        private static GameObject _twRoot;      // tree-treat window
        private static RectTransform _twPanel;
        private static TreeView _twAt;          // the tree this window shows
        private static float _twNext;
#endif

        private static bool Dressing(int tab)
        {
            // The outfit and fit tabs both count as dressing and share the outfit tick.
            return tab == OutfitTab || tab == FitTab;
        }

        private static UnityEngine.Color C(string hex)
        {
            return BookArt.C(hex);
        }

        private static string RavenHex(bool m)   // Munin red / Huginn gold, for stat text
        {
            return m ? "#E0283F" : "#FFC94A";
        }

        internal static bool IsOpen
        {
            // activeInHierarchy, so a disabled parent also counts as shut.
            get { return _root != null && _root.activeInHierarchy; }
        }

        internal static bool Capturing
        {
            // A stale _capturing never counts while the book is shut.
            get { return IsOpen && _capturing != null; }
        }

        internal static void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        // A player who has a raven, a running or finished trial, or any
        // copied raven data owns the book. The flag is only ever set here and
        // then sticks.
        internal static bool Given(Player p)
        {
            if (p == null)
            {
                return false;
            }

            // Once the flag is set, the trial and copy checks are skipped for good.
            if (p.m_customData.ContainsKey(GivenKey))
            {
                return true;
            }

            bool has = Trial.HasRaven(p) || Trial.Running(p) || Trial.Over(p);
            if (!has)
            {
                // Reached only when no trial state counts. Any key with the copy prefix is enough.
                foreach (string key in p.m_customData.Keys)
                {
                    if (key.StartsWith("RavenWatch_copy_"))
                    {
                        has = true;
                        break;
                    }
                }
            }

            if (has)
            {
                // Written after the loop, never inside it, because changing a Dictionary while
                // enumerating its keys throws.
                p.m_customData[GivenKey] = "1";
            }

            return has;
        }

        // Odin just handed a raven out: the book is given and will open on
        // the runes page.
        internal static void GiveFromOdin(Player p)
        {
            if (p == null)
            {
                return;
            }

            p.m_customData[GivenKey] = "1";
            // Does not open the book. The next Open starts on the runes page.
            _tab = RunesTab;
            return;
        }

        // Opens the book straight on the runes page.
        internal static void OpenPath()
        {
            _tab = RunesTab;
            // If the book is already open, only the page changes.
            if (IsOpen)
            {
                Show(_tab);
                return;
            }

            Open();
        }

        internal static void Open()
        {
            if (InventoryGui.instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            if (!Given(Player.m_localPlayer))
            {
                RavenMsg.Center(Player.m_localPlayer, Lang.T("Книги воронів у тебе ще нема. Її дає Одін — разом із вороном чи з випробуванням у Воронячому гнізді."), 1);
                return;
            }

            // Built lazily on the first open. Build can leave _root null, which the next test
            // catches.
            if (_root == null)
            {
                Build();
            }

            if (_root == null)
            {
                return;
            }

            CloseNestWindow();  // one big window at a time
            CloseTreeWindow();

            // A key capture left from the last session must not survive a reopen.
            _capturing = null;
            _root.SetActive(true);
            _stage.SetActive(true);
            // Rescale runs before StageOn so the stage's scaler already holds the new ruler when
            // the camera's field of view is set.
            Rescale();
            StageOn();
            Show(_tab);
            MailCorner();
            GuideCorner();
            return;
        }

        // Stage and root UI share one ruler, taken from the game's HUD
        // scaler, grown by the size setting and capped so the book fits.
        // Runs on every open and whenever the screen size changes.
        private static void Rescale()
        {
            if (_scaler == null || InventoryGui.instance == null)
            {
                return;
            }

            CanvasScaler hud = InventoryGui.instance.GetComponentInParent<CanvasScaler>();
            // Size is a fraction: 100 percent gives 1.0, and it is capped at 2.0.
            float size = Mathf.Clamp(SizePct, NwColTop, 200f) / 100f;
            // Both sides are at least 1, so the divisions below never see a zero.
            float uiW = Mathf.Max(1f, Screen.width);   // guarded: a minimized window reports 0
            float uiH = Mathf.Max(1f, Screen.height);

            if (hud != null && hud.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                // The game's scale-with-screen rule, copied and then grown.
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                _scaler.screenMatchMode = hud.screenMatchMode;
                _scaler.matchWidthOrHeight = hud.matchWidthOrHeight;
                _scaler.referencePixelsPerUnit = hud.referencePixelsPerUnit;
                Vector2 vRef = hud.referenceResolution;
                // Unity's match-width-or-height rule, a lerp of log2 ratios. With a 1920x1080
                // reference, a 2560x1080 screen and match 0.5: log2(1.333)=0.415 and log2(1)=0,
                // lerp 0.2075, ratio about 1.155.
                float vRatio = Mathf.Pow(2f, Mathf.Lerp(
                    Mathf.Log(uiW / vRef.x, 2f), Mathf.Log(uiH / vRef.y, 2f),
                    hud.matchWidthOrHeight));
                float vStand = vRatio * size;
                // uiW / vStand is the screen's width in book units at that scale. Fit is at most
                // 1, so this step can only shrink the size.
                size = size * Fit(uiW / vStand, uiH / vStand);
                // A smaller reference resolution draws everything bigger. Size 1.5 turns 1920x1080
                // into 1280x720.
                _scaler.referenceResolution = vRef / size;
            }
            else
            {
                // A constant scale factor, the game's own when there is a
                // HUD scaler.
                float factor = hud != null ? hud.scaleFactor : uiH / 1080f;
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                _scaler.referencePixelsPerUnit = hud != null ? hud.referencePixelsPerUnit : 100f;
                float factorBook = factor * size;
                // The book's factor is grown by the size setting, then cut down by Fit so the
                // whole W x H stage stays on screen.
                _scaler.scaleFactor = factorBook * Fit(uiW / factorBook, uiH / factorBook);
            }

            // The stage is laid out with the same ruler.
            _stageScaler.uiScaleMode = _scaler.uiScaleMode;
            _stageScaler.screenMatchMode = _scaler.screenMatchMode;
            _stageScaler.matchWidthOrHeight = _scaler.matchWidthOrHeight;
            _stageScaler.referencePixelsPerUnit = _scaler.referencePixelsPerUnit;
            _stageScaler.referenceResolution = _scaler.referenceResolution;
            _stageScaler.scaleFactor = _scaler.scaleFactor;
        }

        private static float Fit(float unitsWide, float unitsHigh)
        {
            // Leaves a 2% margin across and 3% down, and never enlarges. A 1280x720 screen at
            // factor 1 gives min(1.012, 0.794) = 0.794.
            return Mathf.Min(1f, Mathf.Min(unitsWide * 0.98f / W, unitsHigh * 0.97f / H));
        }

        internal static void Close()
        {
            _capturing = null;
            // The popup and outfit views are shut before the stage goes dark, so none of them
            // stays live behind a closed book.
            ClosePopup();
            LeaveOutfits();
            OutfitStage.Close();
            Outfits.PlayerView = false;
            HideTip();

            StageOff();
            if (_stage != null)
            {
                _stage.SetActive(false);
            }

            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        internal static void Update()
        {
            // These four ticks come before the IsOpen test so the nest, letter, parcel and tree
            // windows keep running while the book is shut.
            NestWindowTick();           // runs while the book is shut too
            LetterTick();
            PostParcel.Guard();
            TreeWindowTick();
            if (!IsOpen)
            {
                return;
            }

            // The book gives way to the inventory and the game menu, and to a missing local
            // player.
            if (Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                Close();
                return;
            }

            StageTick();
            Animate();

            // While a key is being captured, nothing below runs, so Esc and Enter go to the
            // capture instead of closing anything.
            if (_capturing != null)
            {
                Capture();
                MoveTip();
                return;
            }

            if (_popup != null)
            {
                MailTick();             // keeps mail ticking under the open box

                // With a box open, Esc only closes the box, never the book.
                if (RavenKeys.Down(KeyCode.Escape))
                {
                    ClosePopup();
                }
                else if (_nickYes != null)
                {
                    if (RavenKeys.Down(KeyCode.Return) || RavenKeys.Down(KeyCode.KeypadEnter))
                    {
                        _nickYes();     // Enter confirms the box
                    }
                }

                return;
            }

            // Esc closes the help first, then the book
            if (RavenKeys.Down(KeyCode.Escape))
            {
                if (_help != null && _help.gameObject.activeSelf)
                {
                    _help.gameObject.SetActive(false);
                }
                else
                {
                    Close();
                }

                return;
            }

            if (Dressing(_tab))
            {
                TickOutfit();
            }

            MoveTip();

            // Unscaled time keeps the once-a-second refresh going while the game is paused.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1f;
                Renew();
                MailCorner();
            }
        }

        // The book's stage: its own camera renders the stage UI into a
        // screen-sized texture that _view shows.
        private static void StageOn()
        {
            if (_cam == null)
            {
                return;
            }

            // Never below 16 pixels a side, even when the window is minimized and reports 0.
            int pixW = Mathf.Max(16, Screen.width);
            int pixH = Mathf.Max(16, Screen.height);
            // The texture is only rebuilt when the screen size changed, so reopening at the same
            // size reuses it.
            if (_rt == null || _rt.width != pixW || _rt.height != pixH)
            {
                FreeTarget();
                _rt = new RenderTexture(pixW, pixH, 24, RenderTextureFormat.ARGB32);
                _rt.antiAliasing = 4;
                _rt.hideFlags = HideFlags.HideAndDontSave;
                _rt.Create();
            }

            // The camera and the raw image must point at the same texture, or the book shows a
            // stale or empty frame.
            _cam.targetTexture = _rt;
            _view.texture = _rt;
            _cam.enabled = true;
            StageTick();
        }

        private static void StageOff()
        {
            if (_cam != null)
            {
                _cam.enabled = false;
                // The target is dropped before FreeTarget destroys it, so the camera never holds a
                // destroyed texture.
                _cam.targetTexture = null;
            }

            if (_view != null)
            {
                _view.texture = null;
            }

            FreeTarget();
        }

        // Releases and destroys the render texture, if any.
        private static void FreeTarget()
        {
            if (_rt == null)
            {
                return;
            }

            _rt.Release();
            UnityEngine.Object.Destroy(_rt);
            // Cleared so StageOn's null test builds a new texture next time.
            _rt = null;
        }

        // Rebuilds the target on a resize, and sets the field of view so
        // the stage fills the screen at the camera's distance.
        private static void StageTick()
        {
            if (_cam == null || _stageCanvas == null)
            {
                return;
            }

            // This size test must match StageOn's Max(16) exactly. StageOn calls StageTick again,
            // and with equal sizes that inner call falls through to the field of view instead of
            // rebuilding forever.
            if (_rt != null && (_rt.width != Mathf.Max(16, Screen.width) || _rt.height != Mathf.Max(16, Screen.height)))
            {
                Rescale();
                StageOn();
                return;
            }

            // Guards the division against a zero scale factor.
            float stand = Mathf.Max(0.01f, _stageCanvas.scaleFactor);
            float unitsHigh = Screen.height / stand;
            // Vertical field of view = 2·atan(half height / distance). A 1080-unit-high stage at
            // distance 2200 gives 2·atan(540/2200), about 27.6 degrees, so the stage exactly fills
            // the view.
            _cam.fieldOfView = 2f * Mathf.Atan(unitsHigh * 0.5f / Perspective) * Mathf.Rad2Deg;
        }
    }
}
