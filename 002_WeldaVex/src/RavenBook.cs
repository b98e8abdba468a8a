/*
 * Runs the raven book window: a static UI rooted at _root whose book is drawn by a camera into a
 * screen-sized RenderTexture and shown through a RawImage. Open only proceeds once Given confirms
 * the local player holds the book, then builds the UI lazily, sizes it with Rescale, starts the
 * camera with StageOn and shows the current tab. Update runs the nest, letter, post and tree ticks
 * on every frame, even while the book is closed. When the book is open, Update handles key
 * capture, popups, Escape and a once-per-second refresh. Close tears this down in reverse and
 * frees the render target.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Tab indices from 0 to 5; _tab holds one of them and keeps it between openings, so Open
        /// returns to the last tab shown.
        /// </summary>
        const int RavensTab = 0;
        const int GiftsTab = 1;
        const int GrowTab = 2;
        const int OutfitTab = 3;
        const int RunesTab = 4;
        const int FitTab = 5;
        /// <summary>
        /// Rebuilt through Lang.Arr on every read, so the names follow the current language.
        /// </summary>
        static string[] TabNames { get { return Lang.Arr(TabNamesSrc); } }
        /// <summary>
        /// Update calls TickOutfit only while one of these two tabs is shown.
        /// </summary>
        static bool Dressing(int tab) { return tab == OutfitTab || tab == FitTab; }
        internal const string DiscordUrl = "https://chat.example/invite";
        /// <summary>
        /// Window size in canvas units; Fit shrinks the scale until this rectangle fits on screen.
        /// </summary>
        const float W = 1240f, H = 880f;
        const float BookX = 20f, BookTop = 134f, BookW = 1200f, BookH = 680f;
        /// <summary>
        /// Perspective is the distance StageTick uses to turn the visible canvas height into a
        /// camera field of view.
        /// </summary>
        const float TiltDeg = 8f, Perspective = 2200f;
        const float PageBottom = 640f;
        static Color C(string hex) { return BookArt.C(hex); }
        const string GoldHex = "#E6C77C", GoldInkHex = "#7a5514";
        const string GoodHex = "#2f5a2a", BadHex = "#8E1E1E", MutedHex = "#8c7a5c";
        const string GreyHex = "#8C93A1", DimHex = "#6B7280";
        const string OkHex = "#9FD49F", QuirkHex = "#B48CE6";
        static string RavenHex(bool m) { return m ? "#E0283F" : "#FFC94A"; }
        const float OverH = 900f;
        /// <summary>
        /// Once Given or GiveFromOdin writes this key, Given returns true at once without checking
        /// anything else.
        /// </summary>
        internal const string GivenKey = "RavenWatch_bookGiven";
        const float ColumnW = 500f;
        const float RowPerks = 26f, RowNorov = 46f, RowGifts = 32f;
        const float RowFoot = 20f;
        const float RowNext = 96f;
        const float PopupW = 440f;
        const int NickRows = 2, NickCols = 3, NickPerPage = NickRows * NickCols;
        const string PGoodHex = GoodHex;
        const float GuideCardW = 560f, GuideViewMax = 440f;
        const float EnvK = 0.72f, PaperK = 0.74f;
        const float PaperW = 840f, PaperH = 1120f;
        static GameObject _root, _stage;
        static Camera _cam;
        static RenderTexture _rt;
        static RawImage _view;
        static Canvas _stageCanvas;
        static CanvasScaler _scaler, _stageScaler;
        static RectTransform _window, _book, _pages, _help, _tip, _tabsBar, _footer, _over;
        static Image _chrome;
        static TMP_Text _helpText, _tipText;
        static RectTransform[] _tabs;
        static Image[] _tabDots;
        static TMP_FontAsset _gameFont;
        static int _tab;
        /// <summary>
        /// A non-null value means key-capture mode, in which Update skips popup and Escape handling
        /// and only runs Capture and MoveTip.
        /// </summary>
        static string _capturing;
        /// <summary>
        /// Unscaled time at or after which Update next calls Renew and MailCorner.
        /// </summary>
        static float _nextRefresh;
        static string _shown;
        static KeyCode[] _captureKeys;
        static RectTransform _leaf;
        static float[] _tabH;
        static bool _barsAtOnce;
        static GameObject _popup;
        static bool? _feedFor;
        static Vector2 _feedAt;
        static bool _clicked;
        static string _clickedOn;
        static bool _growMunin;
        static bool _dressMunin;
        const float FoldY = 446f;
        const float AppearTime = 0.35f, OpenTime = 1.35f, FoldTime = 0.28f;
        static string _editing;
        static ItemDrop.ItemData _dressed;
        static System.Action _nickYes;         // Enter presses the popup's button
        static TMP_Text _fitLabel;
        static RavenBookHover _hover;
        static Vector2 _pointer;
        static float _tipRenew;
        static RectTransform _tipIcons;
        static RectTransform _guideCorner;
        static GameObject _lwRoot;
        static LState _lState;
        static float _lAt, _lShown;
        static Image _lDim;
        static RectTransform _lClosed, _lSeal, _lHalfL, _lHalfR, _lOpen, _lTop;
        static CanvasGroup _lClosedG, _lHalvesG, _lOpenG, _lWordsG;
        static RawImage _lTopImg;
        static LetterSealHover _lHover;
        // ---- Munin's nest ---------------------------------------------------
        const float NwW = 1000f, NwH = 660f;
        static GameObject _nwRoot;
        static RectTransform _nwPanel;
        static NestView _nwAt;
        static float _nwNext;
        static bool _nwRefuseAsk;
        static TMP_Text _nwWait;
        static bool _nwB;
        static float _nwF;
        static string _nwDragging;
        static RectTransform _nwGhost;
        // ---- Post ------------------------------------------------------------
        const int MailRuleH = 28;
        const float MailTextSize = 19f;
        const int GoldKind = 3;
        static RectTransform _mailCorner;
        static Image _mailRing, _mailIcon;
        static bool _mailUp;
        static long _mTo;
        static RectTransform _mToRow, _mDrop;
        static bool _mListAsking;
        static TMP_InputField _mField;
        static TMP_Text _mCount, _mErr;
        static RectTransform _mKinds, _mWho, _mBody;
        static LayoutElement _mBodyLe;
        static TMP_Text _mPrice, _mCarrier;
        const float TwW = 1000f, TwH = 660f;
        static GameObject _twRoot;
        static RectTransform _twPanel;
        static TreeView _twAt;
        static float _twNext;

        internal static bool IsOpen { get { return _root != null && _root.activeInHierarchy; } }
        /// <summary>
        /// True only while the book is open and a capture is running.
        /// </summary>
        internal static bool Capturing { get { return IsOpen && _capturing != null; } }

        internal static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// Returns true if the player has the book or shows signs of having had it, and records
        /// that result in custom data so later calls are cheap.
        /// </summary>
        internal static bool Given(Player p)
        {
            if (p == null) return false;
            if (p.m_customData.ContainsKey(GivenKey)) return true;
            // Any raven, running trial or finished trial counts as having received the book.
            bool given = Trial.HasRaven(p) || Trial.Running(p) || Trial.Over(p);
            if (!given)
            {
                // Failing that, any custom data key with this prefix also counts.
                foreach (string key in p.m_customData.Keys)
                {
                    if (key.StartsWith("RavenWatch_copy_"))
                    {
                        given = true;
                        break;
                    }
                }
            }
            // Only a positive result is stored; a false result is checked again on every call.
            if (given) p.m_customData[GivenKey] = "1";
            return given;
        }

        /// <summary>
        /// Marks the book as given and selects the runes tab, so the next Open starts there.
        /// </summary>
        internal static void GiveFromOdin(Player p)
        {
            if (p == null) return;
            p.m_customData[GivenKey] = "1";
            _tab = RunesTab;
        }

        /// <summary>
        /// Switches to the runes tab in place if the book is already open; otherwise it opens the
        /// book on that tab.
        /// </summary>
        internal static void OpenPath()
        {
            _tab = RunesTab;
            if (IsOpen) Show(_tab);
            else Open();
        }

        /// <summary>
        /// Does nothing without the inventory GUI or a local player; shows a centred message and
        /// stops if the book was never given.
        /// </summary>
        internal static void Open()
        {
            if (InventoryGui.instance == null || Player.m_localPlayer == null) return;
            if (!Given(Player.m_localPlayer))
            {
                RavenMsg.Center(Player.m_localPlayer, Lang.T("Книги воронів у тебе ще нема. Її дає Одін — разом із вороном чи з випробуванням у Воронячому гнізді."), 1);
                return;
            }
            // Build runs only on the first open; the second check stops here if Build left _root
            // unset.
            if (_root == null) Build();
            if (_root == null) return;
            // The nest and tree windows are closed so only the book is on screen.
            CloseNestWindow();
            CloseTreeWindow();
            _capturing = null;
            _root.SetActive(true);
            _stage.SetActive(true);
            // Rescale sets both canvas scalers before StageOn starts the camera and StageTick
            // reads the stage canvas scale.
            Rescale();
            StageOn();
            Show(_tab);
            MailCorner();
            GuideCorner();
        }

        /// <summary>
        /// Copies the game canvas scaling, multiplies it by the SizePct setting (clamped to
        /// 40–200%), then shrinks it if needed so the W×H window fits; the stage scaler gets
        /// identical settings.
        /// </summary>
        static void Rescale()
        {
            if (_scaler == null || InventoryGui.instance == null) return;
            CanvasScaler game = InventoryGui.instance.GetComponentInParent<CanvasScaler>();
            float size = Mathf.Clamp(SizePct, 40f, 200f) / 100f;
            // Clamped to at least 1 so the divisions and logarithms below never see zero.
            float screenW = Mathf.Max(1f, Screen.width);
            float screenH = Mathf.Max(1f, Screen.height);
            if (game != null && game.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                _scaler.screenMatchMode = game.screenMatchMode;
                _scaler.matchWidthOrHeight = game.matchWidthOrHeight;
                _scaler.referencePixelsPerUnit = game.referencePixelsPerUnit;
                Vector2 reference = game.referenceResolution;
                // Scale that ScaleWithScreenSize gives for this match value, times size: 2560×1440
                // against 1920×1080 with match 0.5 gives 1.333, or 2.0 when SizePct is 150.
                float scale = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(screenW / reference.x, 2f),
                    Mathf.Log(screenH / reference.y, 2f), game.matchWidthOrHeight)) * size;
                // With scale 2.0 the screen is 1280×720 units; Fit returns 0.794, so size drops
                // from 1.5 to 1.19.
                size *= Fit(screenW / scale, screenH / scale);
                // Dividing the reference resolution by size enlarges the UI: 1920×1080 / 1.19 ≈
                // 1613×907.
                _scaler.referenceResolution = reference / size;
            }
            else
            {
                // Without a game scaler, the factor falls back to the screen height over 1080.
                float gameFactor = game != null ? game.scaleFactor : screenH / 1080f;
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                _scaler.referencePixelsPerUnit = game != null ? game.referencePixelsPerUnit : 100f;
                float factor = gameFactor * size;
                _scaler.scaleFactor = factor * Fit(screenW / factor, screenH / factor);
            }
            _stageScaler.uiScaleMode = _scaler.uiScaleMode;
            _stageScaler.screenMatchMode = _scaler.screenMatchMode;
            _stageScaler.matchWidthOrHeight = _scaler.matchWidthOrHeight;
            _stageScaler.referencePixelsPerUnit = _scaler.referencePixelsPerUnit;
            _stageScaler.referenceResolution = _scaler.referenceResolution;
            _stageScaler.scaleFactor = _scaler.scaleFactor;
        }

        /// <summary>
        /// Returns at most 1, keeping a 2% side margin and a 3% vertical margin: 1280×720 units
        /// gives min(1, 1.012, 0.794) = 0.794, and 1920×1080 gives 1.
        /// </summary>
        static float Fit(float unitsWide, float unitsHigh)
        {
            return Mathf.Min(1f, unitsWide * 0.98f / W, unitsHigh * 0.97f / H);
        }

        /// <summary>
        /// Cancels capture, closes any popup, leaves the outfit views and hides the tip before the
        /// stage is stopped and the objects are deactivated.
        /// </summary>
        internal static void Close()
        {
            _capturing = null;
            ClosePopup();
            LeaveOutfits();
            OutfitStage.Close();
            Outfits.PlayerView = false;
            HideTip();
            StageOff();
            if (_stage != null) _stage.SetActive(false);
            if (_root != null) _root.SetActive(false);
        }

        internal static void Update()
        {
            // These four ticks run on every frame before the open check, so they keep working
            // while the book is closed.
            NestWindowTick();
            LetterTick();
            PostParcel.Guard();
            TreeWindowTick();
            if (!IsOpen) return;
            // The book closes itself when the player is gone or the inventory or game menu
            // appears.
            if (Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                Close();
                return;
            }
            StageTick();
            Animate();
            if (_capturing != null)
            {
                Capture();
                MoveTip();
                return;
            }
            // While a popup is up, only mail ticking, Escape and Enter are handled; nothing else
            // reaches the book.
            if (_popup != null)
            {
                MailTick();
                if (RavenKeys.Down(KeyCode.Escape))
                {
                    ClosePopup();
                    return;
                }
                if (_nickYes != null && (RavenKeys.Down(KeyCode.Return) || RavenKeys.Down(KeyCode.KeypadEnter)))
                    _nickYes();
                return;
            }
            // Escape first hides the help panel if it is showing; only a second press closes the
            // book.
            if (RavenKeys.Down(KeyCode.Escape))
            {
                if (_help != null && _help.gameObject.activeSelf)
                {
                    _help.gameObject.SetActive(false);
                    return;
                }
                Close();
                return;
            }
            if (Dressing(_tab)) TickOutfit();
            MoveTip();
            // Throttles Renew and MailCorner to once per unscaled second.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1f;
                Renew();
                MailCorner();
            }
        }

        /// <summary>
        /// Creates the render texture if needed and points the camera and RawImage at it, then
        /// updates the field of view at once.
        /// </summary>
        static void StageOn()
        {
            if (_cam == null) return;
            // The texture matches the screen, but never goes below 16 pixels on either side.
            int width = Mathf.Max(16, Screen.width);
            int height = Mathf.Max(16, Screen.height);
            // The texture is rebuilt only when it is missing or the screen size has changed.
            if (_rt == null || _rt.width != width || _rt.height != height)
            {
                FreeTarget();
                // 24-bit depth with 4× antialiasing; HideAndDontSave keeps the texture out of the
                // hierarchy and out of saved scenes.
                _rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                _rt.antiAliasing = 4;
                _rt.hideFlags = HideFlags.HideAndDontSave;
                _rt.Create();
            }
            _cam.targetTexture = _rt;
            _view.texture = _rt;
            _cam.enabled = true;
            StageTick();
        }

        /// <summary>
        /// Detaches the texture from the camera and the RawImage before freeing it.
        /// </summary>
        static void StageOff()
        {
            if (_cam != null)
            {
                _cam.enabled = false;
                _cam.targetTexture = null;
            }
            if (_view != null) _view.texture = null;
            FreeTarget();
        }

        /// <summary>
        /// Releases the GPU memory and destroys the object; safe to call when no texture exists.
        /// </summary>
        static void FreeTarget()
        {
            if (_rt == null) return;
            _rt.Release();
            Object.Destroy(_rt);
            _rt = null;
        }

        /// <summary>
        /// On a screen resize, rescales and rebuilds the target and returns; otherwise it sets the
        /// field of view from the current canvas height.
        /// </summary>
        static void StageTick()
        {
            if (_cam == null || _stageCanvas == null) return;
            if (_rt != null && (_rt.width != Mathf.Max(16, Screen.width) || _rt.height != Mathf.Max(16, Screen.height)))
            {
                Rescale();
                StageOn();
                return;
            }
            float scale = Mathf.Max(0.01f, _stageCanvas.scaleFactor);
            float unitsHigh = Screen.height / scale;
            // The vertical angle that spans the canvas height at distance Perspective: 1080 units
            // gives 2·atan(540/2200) ≈ 27.6°.
            _cam.fieldOfView = 2f * Mathf.Atan(unitsHigh * 0.5f / Perspective) * Mathf.Rad2Deg;
        }
    }
}
