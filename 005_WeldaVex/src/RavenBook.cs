/*
 * Runs a book-style window as one static class whose state lives entirely in static fields. Open
 * builds the UI lazily once, shows the root and stage objects, matches the scale to the game's
 * inventory canvas, starts a stage camera that renders into a screen-sized render texture shown
 * through a RawImage, and then shows the current tab. Update runs each frame while the book is
 * open. It closes the book if the player is gone or another menu is visible; otherwise it ticks
 * the stage and animation, then handles input in priority order: key capture, popup, Escape,
 * outfit tabs, tooltip, and a once-per-second refresh. Close tears all of this down and frees the
 * render texture.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // -- layout that fits this game ---------------------------------------
        private const int RavensTab = 0, GiftsTab = 1, GrowTab = 2, OutfitTab = 3, FitTab = 4;
        /// <summary>
        /// Window size in canvas units; Fit shrinks the scale until this size fits inside 98% of
        /// the screen width and 97% of its height.
        /// </summary>
        private const float W = 1240f, H = 880f;
        private const float BookX = 20f, BookTop = 134f, BookW = 1200f, BookH = 680f;
        /// <summary>
        /// Perspective is the camera distance, in canvas units, that StageTick uses to derive the
        /// field of view.
        /// </summary>
        private const float TiltDeg = 8f, Perspective = 2200f;
        private const float PageBottom = 640f;

        private const string GoldHex = "#E6C77C";
        private const string GoldInkHex = "#a07a2a";
        private const string GoodHex = "#2f5a2a";
        private const string BadHex = "#8E1E1E";
        private const string MutedHex = "#8c7a5c";
        private const string GreyHex = "#8C93A1";
        private const string DimHex = "#6B7280";
        private const string OkHex = "#9FD49F";
        private const string QuirkHex = "#B48CE6";

        private const float OverH = 900f;
        private const float ColumnW = 500f;
        private const float RowPerks = 26f;
        private const float RowNorov = 46f;
        private const float RowGifts = 32f;
        private const float RowFoot = 20f;
        private const float RowNext = 96f;
        private const float PopupW = 380f;
        private const int NickRows = 2;
        private const int NickCols = 3;
        /// <summary>
        /// NickPerPage must equal NickRows times NickCols (2 x 3 = 6).
        /// </summary>
        private const int NickPerPage = 6;
        private const float NickArmSeconds = 5f;

        private static GameObject _root, _stage;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static RawImage _view;

        private static Canvas _stageCanvas;
        private static CanvasScaler _scaler, _stageScaler;

        private static RectTransform _window, _book, _pages, _help, _tip, _tabsBar, _footer, _over;
        private static Image _chrome;
        private static TMP_Text _helpText, _tipText;
        private static RectTransform[] _tabs;
        private static Image[] _tabDots;
        private static TMP_FontAsset _gameFont;
        private static int _tab;
        private static string _capturing;
        private static float _nextRefresh;
        private static string _shown;
        private static KeyCode[] _captureKeys;

        private static RectTransform _leaf;
        private static float[] _tabH;
        private static bool _barsAtOnce;

        private static GameObject _popup;
        private static bool? _feedFor;
        private static Vector2 _feedAt;
        private static bool _clicked;
        private static string _clickedOn;
        private static bool _growMunin, _dressMunin;
        private static string _editing;
        private static ItemDrop.ItemData _dressed;

        private static string _nickArm;
        private static float _nickArmAt;
        private static TMP_Text _fitLabel;

        // The one hover instead of an EventTrigger on every cell.
        private static RavenBookHover _hover;
        private static Vector2 _pointer;
        private static float _tipRenew;
        private static RectTransform _tipIcons;

        private static bool Dressing(int tab)
        {
            // Uses the literals 3 and 4, which match OutfitTab and FitTab; these tabs get
            // TickOutfit every frame.
            return tab == 3 || tab == 4;
        }

        private static Color C(string hex)
        {
            return BookArt.C(hex);
        }

        private static string RavenHex(bool m)
        {
            return m ? "#E0283F" : "#FFC94A";
        }

        // -- State ------------------------------------------------------------

        internal static bool IsOpen
        {
            // Stays false until Build has created _root.
            get { return _root != null && _root.activeInHierarchy; }
        }

        internal static bool Capturing
        {
            get { return IsOpen && _capturing != null; }
        }

        internal static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        internal static void Open()
        {
            // Does nothing without the inventory GUI and a local player; Build runs only the first
            // time, and if it still leaves _root null, Open returns quietly.
            if (InventoryGui.instance == null || Player.m_localPlayer == null) return;
            if (_root == null) Build();
            if (_root == null) return;
            // Clearing capture keeps a reopened book from resuming a key capture.
            _capturing = null;
            _root.SetActive(true);
            _stage.SetActive(true);
            // Rescale runs before StageOn so the stage canvas scale is current when StageOn calls
            // StageTick to compute the field of view.
            Rescale();
            StageOn();
            Show(_tab);
        }

        private static void Rescale()
        {
            if (_scaler == null || InventoryGui.instance == null) return;
            var cs = InventoryGui.instance.GetComponentInParent<CanvasScaler>();

            // SizePct is clamped to 40–200, giving a factor of 0.4–2.
            float size = Mathf.Clamp(SizePct, 40f, 200f) / 100f;
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            if (cs != null && cs.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                _scaler.screenMatchMode = cs.screenMatchMode;
                _scaler.matchWidthOrHeight = cs.matchWidthOrHeight;
                _scaler.referencePixelsPerUnit = cs.referencePixelsPerUnit;

                Vector2 rr = cs.referenceResolution;
                // Reproduces CanvasScaler's ScaleWithScreenSize factor by lerping the log2 width
                // and height ratios by the match weight. Example: a 2560x1440 screen, 1920x1080
                // reference and match 0.5 give 1.333; with size 1, Fit sees 1920x1080 units,
                // min(1, 1.52, 1.19) = 1.
                float bake = Mathf.Pow(2f, Mathf.Lerp(
                    Mathf.Log(sw / rr.x, 2f), Mathf.Log(sh / rr.y, 2f),
                    cs.matchWidthOrHeight)) * size;
                size *= Fit(sw / bake, sh / bake);
                // A smaller reference resolution makes the UI larger, so dividing by size scales
                // the book by size.
                _scaler.referenceResolution = rr / size;
            }
            else
            {
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                _scaler.referencePixelsPerUnit = cs != null
                    ? cs.referencePixelsPerUnit : 100f;
                // With no game scaler, a 1080-pixel-high screen counts as scale 1. Example:
                // 1280x720 gives 0.667, which is 1920x1080 units, so Fit returns 1.
                float dpi = cs != null ? cs.scaleFactor : sh / 1080f;
                float baked = dpi * size;
                _scaler.scaleFactor = baked * Fit(sw / baked, sh / baked);
            }

            // The stage has the same metrics the on-screen canvas uses.
            _stageScaler.uiScaleMode = _scaler.uiScaleMode;
            _stageScaler.screenMatchMode = _scaler.screenMatchMode;
            _stageScaler.matchWidthOrHeight = _scaler.matchWidthOrHeight;
            _stageScaler.referencePixelsPerUnit = _scaler.referencePixelsPerUnit;
            _stageScaler.referenceResolution = _scaler.referenceResolution;
            _stageScaler.scaleFactor = _scaler.scaleFactor;
        }

        private static float Fit(float unitsWide, float unitsHigh)
        {
            // Capped at 1, so it only ever shrinks the scale and never enlarges it.
            return Mathf.Min(1f, Mathf.Min(unitsWide * 0.98f / W, unitsHigh * 0.97f / H));
        }

        internal static void Close()
        {
            _capturing = null;
            ClosePopup();
            LeaveOutfits();
            OutfitStage.Close();

            Outfits.PlayerView = false;

            HideTip();
            StageOff();
            // Null checks here and in StageOff let Close run before the first Build.
            if (_stage != null) _stage.SetActive(false);
            if (_root != null) _root.SetActive(false);
        }

        internal static void Update()
        {
            if (!IsOpen) return;
            // Auto-closes when the player is gone or the inventory or main menu opens.
            if (Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                Close();
                return;
            }
            StageTick();
            Animate();

            // While capturing, only Capture and tooltip movement run; Escape is not handled in
            // this branch.
            if (_capturing != null)
            {
                Capture();
                MoveTip();
                return;
            }

            if (_popup != null)
            {
                // With a popup open, Escape closes only the popup and all other input waits.
                if (RavenKeys.Down(KeyCode.Escape)) ClosePopup();
                return;
            }

            if (RavenKeys.Down(KeyCode.Escape))
            {
                // Escape first hides the help panel if it is shown, and only otherwise closes the
                // book.
                if (_help != null && _help.gameObject.activeSelf) _help.gameObject.SetActive(false);
                else Close();
                return;
            }

            if (Dressing(_tab)) TickOutfit();

            MoveTip();
            // Uses unscaled time so the refresh keeps running when the game's time scale is zero.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1f;
                Renew();
            }
        }

        // -- Stage camera ----------------------------------------------------
        private static void StageOn()
        {
            if (_cam == null) return;

            // The 16-pixel floor avoids a degenerate texture during minimised or tiny window
            // sizes.
            int w = Mathf.Max(16, Screen.width), h = Mathf.Max(16, Screen.height);
            // Close frees the texture, so each Open creates a new one; while the book is open, it
            // is rebuilt only when the screen size changes.
            if (_rt == null || _rt.width != w || _rt.height != h)
            {
                FreeTarget();
                _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
                _rt.antiAliasing = 4;
                // HideAndDontSave keeps the texture out of the hierarchy and scene unloads, so
                // FreeTarget must destroy it explicitly.
                _rt.hideFlags = HideFlags.HideAndDontSave;
                _rt.Create();
            }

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
                // Detaches the target before FreeTarget destroys the texture.
                _cam.targetTexture = null;
            }
            if (_view != null) _view.texture = null;
            FreeTarget();
        }

        private static void FreeTarget()
        {
            if (_rt == null) return;
            // Release frees the GPU surface and Destroy frees the object itself.
            _rt.Release();
            UnityEngine.Object.Destroy(_rt);
            _rt = null;
        }

        private static void StageTick()
        {
            if (_cam == null || _stageCanvas == null) return;

            // A screen resize is detected here; rescaling and rebuilding the texture replace this
            // frame's field-of-view update.
            if (_rt != null && (_rt.width != Mathf.Max(16, Screen.width)
                || _rt.height != Mathf.Max(16, Screen.height)))
            {
                Rescale();
                StageOn();
                return;
            }

            // The clamp keeps a zero scale factor from dividing by zero.
            float scale = Mathf.Max(0.01f, _stageCanvas.scaleFactor);
            float plane = Screen.height / scale;
            // Chooses the vertical FOV so that a plane at distance Perspective exactly spans the
            // screen height in canvas units. Example: a height of 1080 at scale 1 gives
            // 2·atan(540/2200) ≈ 27.6°.
            _cam.fieldOfView = 2f * Mathf.Atan(plane * 0.5f / Perspective) * Mathf.Rad2Deg;
        }
    }
}
