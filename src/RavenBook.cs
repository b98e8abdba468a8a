using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex;

internal static partial class RavenBook
{
    /// <summary>
    /// Tab indices are positions in TabNamesSrc, SideTicks and SideNames. All three arrays must
    /// keep the same order and length (seven), or a tab will show the wrong name or run the wrong
    /// tick.
    /// </summary>
    private const int SagaTab = 5;

    private const int FitTab = 6;

    private const int RavensTab = 0;

    private const int GiftsTab = 1;

    private const int GrowTab = 2;

    private const int OutfitTab = 3;

    private const int RunesTab = 4;

    internal const string DiscordUrl = "https://discord.gg/ravens-example";

    /// <summary>
    /// This is the full logical canvas size. The book, the board and the tree window are all laid
    /// out inside these 1240 by 880 units.
    /// </summary>
    private const float W = 1240f;

    private const float H = 880f;

    /// <summary>
    /// This centres the book horizontally: (1240 - 1200) / 2 = 20 units of margin on each side.
    /// Changing W or BookW moves the book without further edits.
    /// </summary>
    private const float BookX = (W - BookW) / 2f;

    private const float BookTop = 134f;

    private const float BookW = 1200f;

    private const float BookH = 680f;

    /// <summary>
    /// TiltDeg and Perspective work together as a pair. Raising the tilt without raising the
    /// perspective distance exaggerates the foreshortening.
    /// </summary>
    private const float TiltDeg = 8f;

    private const float Perspective = 2200f;

    private const float PageBottom = 640f;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// This is internal, so other parts of the mod can set it.
    /// </summary>
    internal static float SizePct;
#endif

    /// <summary>
    /// The current tab. It always holds one of the tab constants above, from 0 to 6.
    /// </summary>
    private static int _tab;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// These are localisation tokens, not display text. Index i is the title of tab i, so appending
    /// a tab means adding an entry here and in SideTicks and SideNames.
    /// </summary>
    private static readonly string[] TabNamesSrc =
        [
            "$raven_tab_ravens",
            "$raven_tab_gifts",
            "$raven_tab_grow",
            "$raven_tab_outfit",
            "$raven_tab_codex",
            "$raven_tab_saga",
            "$raven_tab_fit"
        ];
#endif

    private const string GoldHex = "#E6C77C";

    private const string GoldInkHex = "#7a5514";

    /// <summary>
    /// This has the same value as PGoodHex. The two are kept apart so the paper palette can change
    /// on its own.
    /// </summary>
    private const string GoodHex = "#2f5a2a";
    private const string BadHex = "#8E1E1E";
    private const string MutedHex = "#8c7a5c";
    private const string GreyHex = "#8C93A1";
    private const string DimHex = "#6B7280";
    private const string OkHex = "#9FD49F";
    private const string QuirkHex = "#B48CE6";
    /// <summary>
    /// OverH (900) is taller than H (880), so this layer can cover the whole canvas with room to
    /// spare.
    /// </summary>
    private const float OverH = 900f;
    /// <summary>
    /// These strings act as keys for stored flags. Renaming either one makes the book read a
    /// different flag than before.
    /// </summary>
    internal const string GivenKey = "RavenWatch_bookGiven";
    private const string SeenKey = "RavenWatch_bookSeen";
    private const float TabW = 135f;
    private const float TabLow = 32f;
    private const float TabHigh = 40f;
    private const float TabGap = 7f;
    private const float ColumnW = 500f;
    private const float ColumnTop = 46f;
    private const float ColumnPadBottom = 6f;
    private const float RavensW = 484f;
    private const float RowPerks = 20f;
    private const float RowTrait = 40f;
    private const float RowGifts = 36f;
    private const float RowFoot = 20f;
    private const float RowNext = 86f;
    private const float PopupW = 440f;
    private const float LeafW = 480f;
    private const float LeafH = 160f;
    private const float LeafTop = 512f;
    private const float LeafCardW = 96f;
    private const float RingMax = 440f;
    private const float RingMin = 320f;
    private const float GiftHeadH = 44f;
    private const float GiftGap = 12f;
    private const float ChipH = 38f;
    private const float ChipTitleH = 22f;
    private const float BadgeH = 40f;
    /// <summary>
    /// These three values are exclusive layout modes for the rest of a row, from least to most
    /// compact.
    /// </summary>
    private const int RestPlain = 0;
    private const int RestBadges = 1;
    private const int RestTight = 2;
    private const float ChipMinW = 100f;
    private const float TightBadge = 36f;
    /// <summary>
    /// This sets the columns per row in each grid. A count of items that is not a multiple of the
    /// column count leaves the last row partly filled.
    /// </summary>
    private const int PassiveCols = 4;
    private const int ShutCols = 4;
    private const int BadgeCols = 11;
    private const float CardCompact = 88f;
    private const float CardMin = 64f;
    private const float RungH = 46f;
    /// <summary>
    /// NickPerPage must equal NickRows * NickCols (2 * 3 = 6). Changing one of these without the
    /// others leaves page slots empty or overflowing.
    /// </summary>
    private const int NickRows = 2;
    private const int NickCols = 3;
    private const int NickPerPage = 6;
    /// <summary>
    /// These dot sentinels are negative, so they can share a field with real indices, which start
    /// at 0.
    /// </summary>
    internal const int BoardNoDot = -1;
    internal const int BoardGreyDot = -2;
    private const float BoardDown = 16f;
    private const float BoardHeadH = 72f;
    private const float BoardFootH = 36f;
    private const float BoardW = 1008f;
    /// <summary>
    /// The body width is the board width minus a side margin on both edges: 1008 - 2 * 32 = 944.
    /// </summary>
    private const float BoardBodyW = 944f;
    private const float BoardSide = 32f;
    private const float BoardPostOut = 8f;
    /// <summary>
    /// The left and right board columns add up to 400 + 476 = 876. That leaves 68 units of the 944
    /// body between them.
    /// </summary>
    private const float BoardLeftW = 400f;
    private const float BoardRightW = 476f;
    private const float BoardEaseFor = 0.24f;
    /// <summary>
    /// These are column widths for one board row. They are summed with CGap between columns, so
    /// widening one pushes the columns after it to the right.
    /// </summary>
    private const float CName = 122f;
    private const float CJob = 100f;
    private const float CDot = 34f;
    private const float CMood = 46f;
    private const float CYou = 70f;
    private const float CGap = 6f;
    /// <summary>
    /// These are button widths for the action row. The main action, at 318, is just over twice a
    /// small one (2 * 154 = 308).
    /// </summary>
    private const float ActH = 46f;
    private const float ActMain = 318f;
    private const float ActSmall = 154f;
    private const string PGoodHex = "#2f5a2a";
    private const float GuideCardW = 560f;
    private const float GuideViewMax = 440f;
    private const string LostHex = "#9A3A2A";
    private const float KinViewMax = 480f;
    /// <summary>
    /// These are scale factors, not sizes. EnvK and PaperK shrink the envelope and the sheet from
    /// their nominal sizes, for example 840 * 0.74 = 621.6 wide for the paper.
    /// </summary>
    private const float EnvK = 0.72f;
    private const float PaperK = 0.74f;
    private const float PaperW = 840f;
    private const float PaperH = 1120f;
    private const float FoldY = 446f;
    /// <summary>
    /// These durations belong to the letter's sequence: appear, open, fold. Shortening OpenTime
    /// speeds up the unfolding without changing the other phases.
    /// </summary>
    private const float AppearTime = 0.35f;
    private const float OpenTime = 1.35f;
    private const float FoldTime = 0.28f;
    /// <summary>
    /// The nest window runs from left to right across its 1240 width. The middle column ends at 318
    /// + 566 = 884, before the Odin column starts at 900, and the Odin column ends at 900 + 312 =
    /// 1212, inside the window.
    /// </summary>
    private const float NwW = 1240f;
    private const float NwMidX = 318f;
    private const float NwMidW = 566f;
    private const float NwColTop = 40f;
    private const float NwColH = 600f;
    private const float NwOdinX = 900f;
    private const float NwOdinW = 312f;
    private const float NwBowlX = 283f;
    private const float NwBowlY = 268f;
    private const float NwArcR = 216f;
    private const float NwArcW = 9f;
    /// <summary>
    /// This is the column count of the nest grid, independent of the book grids above.
    /// </summary>
    private const int NwCols = 15;
    private const float ArcSpan = 70f;
    private const int MailRuleH = 28;
    private const float MailTextSize = 19f;
    private const float RailTop = 168f;
    private const float RailW = 44f;
    private const int RuneTightMax = 4;
    private const int GoldKind = 3;
    /// <summary>
    /// These tone codes are internal and run from 0 to 3. They select among good, warn and bad
    /// colours, and ToneNone applies no colour.
    /// </summary>
    internal const int ToneNone = 0;
    internal const int ToneGood = 1;
    internal const int ToneWarn = 2;
    internal const int ToneBad = 3;
    private const float SheetRoom = 430f;
    private const float SheetFade = 0.14f;
    private const float RollH = 28f;
    private const float ShieldD = 84f;
    /// <summary>
    /// These are speaker kinds for a talk line, from 0 to 4. They are internal so the code that
    /// builds the dialogue can tag each line.
    /// </summary>
    internal const int SayPerson = 0;
    internal const int SayYou = 1;
    internal const int SayRaven = 2;
    internal const int SayAside = 3;
    internal const int SayOther = 4;
    private const float TalkW = 540f;
    private const float TalkLeft = 40f;
    private const float TalkTop = 84f;
    private const float TalkLeast = 300f;
    private const float TalkPaperW = 488f;
    private const float TalkHang = 14f;
    private const float TalkPaperMin = 430f;
    /// <summary>
    /// The alert values are in canvas units and seconds. AlertDim is an alpha from 0 to 1 for the
    /// dimming layer.
    /// </summary>
    private const float CloseSize = 44f;
    private const float AlertInset = 28f;
    private const float AlertFade = 0.35f;
    private const float AlertMost = 8f;
    private const float AlertBlur = 6f;
    private const float AlertDim = 0.72f;
    private const float AlertCorner = 10f;
    private const float SealOut = 28f;
    private const float RTop = 60f;
    private const float RLabel = 130f;
    private const float KnotStep = 27f;
    private const float KnotLow = 74f;
    private const float EndAt = 58f;
    private const string RelName = "Rel";
    private const float WhyW = 360f;
    private const int WhyPad = 26;
    /// <summary>
    /// The tree window, at 1100 by 840, fits inside the 1240 by 880 canvas.
    /// </summary>
    private const float TwW = 1100f;
    private const float TwH = 840f;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color Ink;
    private static readonly Color InkSoft;
    private static readonly Color Brown;
    private static readonly Color Caption;
    private static readonly Color GoldInk;
    private static readonly Color Good;
    private static readonly Color Bad;
    private static readonly Color Gold;
    private static readonly Color Paper;
    private static readonly Color Muted;
    private static readonly Color SealInk;
    private static readonly string[] ZoneInk;
    private static readonly string[] ZoneBrush;
#endif

    private static GameObject _root;

    private static GameObject _stage;

    private static Camera _cam;

    private static RenderTexture _rt;

    private static RawImage _view;

    /// <summary>
    /// The null-forgiving initialiser only silences the nullable warning. The field still holds
    /// null until the stage canvas is created.
    /// </summary>
    private static Canvas _stageCanvas = null!;

    private static CanvasScaler _scaler;

    private static CanvasScaler _stageScaler;

    private static RectTransform _window;

    private static RectTransform _book;

    private static RectTransform _pages;

    private static RectTransform _help;

    private static RectTransform _tip;

    private static RectTransform _tabsBar;

    private static RectTransform _footer;

    private static RectTransform _over;

    private static Image _chrome;

    private static TMP_Text _helpText;

    private static TMP_Text _tipText;

    private static RectTransform[] _tabs;

    private static Image[] _tabDots;

    private static TMP_FontAsset _gameFont;

    private static string _capturing;

    private static float _nextRefresh;

    private static string _shown;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// These callbacks are registered while a page is built. They are kept in a list so they can
    /// all be run or cleared together.
    /// </summary>
    private static readonly List<System.Action> Live = new();
#endif

    private static KeyCode[] _captureKeys;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// These draw records are keyed by an int.
    /// </summary>
    private static readonly Dictionary<int, Draws> _draws = new();
#endif

    private static double _snapMs;

    private static double _idleMs;

    private static double _buildMs;

    private static int _snaps;

    private static int _idle;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _drawnFrame;
#endif

    private static int _drawnTab;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// One tick runs per tab, in tab order. The empty lambdas keep the array the same length as
    /// TabNamesSrc, so indexing by _tab never goes out of range.
    /// </summary>
    private static readonly System.Action[] SideTicks =
        [MainHugin.Tick, MainMunin.Tick, () => { }, () => { }, () => { }, StorySaga.Tick, () => { }];

    /// <summary>
    /// These are plain labels in tab order, kept next to SideTicks.
    /// </summary>
    private static readonly string[] SideNames = ["Hugin", "Munin", "About", "Codex", "Memory", "Saga", "Fit"];
#endif

    private static float[] _tabH;

    private static bool _barsAtOnce;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// This set holds strings, so each one is counted once however often it is added.
    /// </summary>
    private static readonly HashSet<string> _tallTold = [];

    /// <summary>
    /// These captions run in parallel with TraitInk: both have 12 entries, and trait i uses caption
    /// i and colour i.
    /// </summary>
    private static readonly string[] TraitCaptionSrc =
        [
            "ring", "wing", "hold", "body", "hue", "storm", "keen",
            "sight", "taste", "song", "slip", "talon"
        ];

    private static readonly Color[] TraitInk =
        [
            new(0.886f, 0.839f, 0.706f), new(0.62f, 0.73f, 0.9f),
            new(0.76f, 0.67f, 0.42f), new(0.74f, 0.62f, 0.36f),
            new(0.72f, 0.92f, 0.78f), new(0.82f, 0.85f, 0.95f),
            new(0.64f, 0.74f, 0.9f), new(0.85f, 0.78f, 0.56f),
            new(0.82f, 0.68f, 0.44f), new(0.86f, 0.68f, 0.9f),
            new(0.55f, 0.78f, 0.62f), new(0.74f, 0.6f, 0.36f)
        ];

    private static readonly Color BreedGold = new(0.94f, 0.82f, 0.36f);

    private static readonly Color MetLine = new(0.85f, 0.90f, 0.75f, 0.5f);
    private static readonly Color MissLine = new(0.85f, 0.72f, 0.56f, 0.4f);

    private static readonly Color TraitFill = new(0.14f, 0.12f, 0.09f);

    private static readonly Color TraitCap = new(0.62f, 0.57f, 0.45f);

    /// <summary>
    /// This is computed once, from a fixed colour, when the class is initialised.
    /// </summary>
    private static readonly string HabitHex = Hex(new Color(0.72f, 0.92f, 0.78f));

    private static readonly string HabitRisingHex = Hex(new Color(0.86f, 0.68f, 0.96f));

    /// <summary>
    /// The four ascending edges split a value into five bands, one per ZoneTrack phrase. A value
    /// below 1.5 falls in band 0, and one at 12 or above falls in band 4.
    /// </summary>
    private static readonly float[] ZoneEdges = [1.5f, 3f, 6f, 12f];

    private static readonly string[] ZoneTrack =
        [
            "barely flinch from food", "grow used to food", "take food without a flinch",
            "open to food", "enjoy food"
        ];
#endif

    private static GameObject _popup;

    private static bool? _feedFor;

    private static Vector2 _feedAt;

    private static float _leafCut;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static float _cardCap;
#endif

    private static RectTransform _guideCorner;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color DotReady = new(0.552f, 0.832f, 0.584f);

    private static readonly Color DotWait = new(0.89f, 0.78f, 0.44f);

    private static readonly Color DotWeak = new(0.92f, 0.71f, 0.41f);

    /// <summary>
    /// For each key, this stores a pair of floats.
    /// </summary>
    private static readonly Dictionary<string, System.Collections.Generic.KeyValuePair<float, float>> RingBest = new();
    private static int _releaseFrame;

    private static int _boundFrame;
#endif

    private static bool _clicked;

    private static string _clickedOn;

    private static bool _growMunin;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// These are trophy identifiers matched as exact strings, so their spelling and case matter.
    /// </summary>
    private static readonly string[] BossTrophies =
        [
            "DragonQueen", "Eikthyr", "Bonemass", "GoblinKing", "SeekerQueen", "Dvergr", "GDKing", "Storm"
        ];

    private static readonly string[] BossShortSrc =
        [
            "$raven_tab_ravens", "$raven_tab_gifts", "$raven_tab_grow", "$raven_tab_outfit", "$raven_tab_spelling"
        ];
#endif

    private static bool _dressMunin;

    private static string _editing;

    private static ItemDrop.ItemData _dressed;

    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly int[] _nickKind;
    private static readonly int[] _nickPage;
    private static readonly string[] NickGem;
    private static readonly string[] NickKindTitleSrc;
    private static readonly string[] NickCaptionSrc;
    private static readonly Color NickDark;
    private static readonly Color NickRing;
    private static readonly Color NickLight;
    private static readonly Color NickPaper;
#endif
    private static System.Action _nickYes;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _step;
#endif
    private static TMP_Text _fitLabel;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// Each input field is paired with the accessor that reads its value from an Outfits.Fit, so
    /// the fields can be refilled from a fit.
    /// </summary>
    private static readonly List<KeyValuePair<TMP_InputField, System.Func<Outfits.Fit, float>>> _fitFields = new();
#endif
    private static RavenBookHover _hover;
    private static Vector2 _pointer;
    private static float _tipRenew;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static int TipIconCols;
    internal static float TipIconCell;
#endif
    private static RectTransform _tipIcons;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color InkGrey;
    private static readonly string[] KnotArt;
    private static readonly Vector3[][] HeapAt;
#endif
    private static GameObject _brRoot;
    private static float _brUntil;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color BPaper;
    private static readonly Color BTitle;
    private static readonly Color BLabel;
    private static readonly Color BSub;
    private static readonly Color BTabOn;
    private static readonly Color BTabOff;
    private static readonly Color BTabOnInk;
    private static readonly Color BTabOffInk;
    private static readonly Color BRule;
    private static readonly Color BDotGood;
    private static readonly Color BDotWarn;
    private static readonly Color BDotBad;
    private static readonly Color BDotGrey;
    private static readonly Color BFar;
    private static readonly Color BGold;
    private static readonly Color BName;
    private static readonly Color[] BYou;
    private static readonly Color BRowLit;
#endif
    private static Board _board;
    private static RectTransform _boardTabs;
    private static RectTransform _boardBody;
    private static LayoutElement _boardH;
    private static RectMask2D _boardMask;
    private static CanvasGroup _boardFade;
    private static BoardEase _boardEase;
    private static TMP_Text _boardCount;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color PInk;
    private static readonly Color PSoft;
    private static readonly Color PLabel;
    private static readonly Color PRule;
    private static readonly Color PEdge;
    private static readonly Color PDark;
    private static readonly Color PGoldLine;
    private static readonly Color PCream;
    private static readonly Color FootInk;
    private static readonly Color FootSoft;
    private static readonly Color PlaqueInk;
    private static readonly string[] ZonePaperHex;
    private static readonly Color PHover;
    internal static float ChampionBarReach;
#endif
    private static GameObject _cbRoot;
    private static RectTransform _cbFill;
    private static TMP_Text _cbName;
    private static TMP_Text _cbSub;
    private static TMP_Text _cbHp;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _cbHpWas;
    private static int _cbMaxWas;
#endif
    private static Character _cbFor;
    private static float _cbLook;
    private static float _cbShown;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color LostDot;
    private static readonly Color FootRule;
#endif
    private static GameObject _inviteRoot;
    private static TMP_Text _inviteTime;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static int KinShown;
    /// <summary>
    /// Letters wait here in arrival order, and the first one queued is shown first.
    /// </summary>
    private static readonly Queue<Got> Letters = new();
#endif
    private static GameObject _lwRoot;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static float LetterAutoOpen;
    private static readonly Color LetterBack;
#endif
    private static LState _lState;
    private static float _lAt;
    private static float _lShown;
    private static Image _lDim;
    private static RectTransform _lClosed;
    private static RectTransform _lSeal;
    private static RectTransform _lHalfL;
    private static RectTransform _lHalfR;
    private static RectTransform _lOpen;
    private static RectTransform _lTop;
    private static CanvasGroup _lClosedG;
    private static CanvasGroup _lHalvesG;
    private static CanvasGroup _lOpenG;
    private static CanvasGroup _lWordsG;
    private static RawImage _lTopImg;
    private static LetterSealHover _lHover;
    private static GameObject _nwRoot;
    private static RectTransform _nwPanel;
    private static NestView _nwAt;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static string _nwStamp;
#endif
    private static float _nwNext;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _nwFeed;
#endif
    private static bool _nwRefuseAsk;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color NwInk;
    private static readonly Color NwSoft;
    private static readonly Color NwMark;
    private static readonly Color NwDark;
    private static readonly Color[] NwGroup;
#endif
    private static TMP_Text _nwWait;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly List<System.Action> NwLive = new();
#endif
    private static bool _nwB;
    private static float _nwF;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly float[] ArcFrom;
    private static readonly bool[] ArcCw;
    private static readonly Offer[] _nwOffer;
    private static readonly WinTip NestTip;
#endif
    private static string _nwDragging;
    private static RectTransform _nwGhost;
    private static GameObject _omenRoot;
    private static TMP_Text _omenTime;
    private static float _omenUntil;
    private static RectTransform _mailCorner;
    private static Image _mailRing;
    private static Image _mailIcon;
    private static bool _mailUp;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _mKind;
    private static int _mRaven;
#endif
    private static long _mTo;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static string _mText;
#endif
    private static RectTransform _mToRow;
    private static RectTransform _mDrop;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _mListVer;
#endif
    private static bool _mListAsking;
    private static TMP_InputField _mField;
    private static TMP_Text _mCount;
    private static TMP_Text _mErr;
    private static RectTransform _mKinds;
    private static RectTransform _mWho;
    private static RectTransform _mBody;
    private static LayoutElement _mBodyLe;
    private static TMP_Text _mPrice;
    private static TMP_Text _mCarrier;
    private static float _mErrUntil;
    private static float _mStandAt;
    private static string _mStandWas;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color MedalFace;
    private static readonly Color MedalRim;
    private static readonly Color MedalBright;
    private static readonly Color MedalBad;
    private static readonly Color RailInk;
    private static readonly Color RailDot;
#endif
    private static GameObject _pickRoot;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _lightFor;
    private static readonly Color SealHugin;
    private static readonly Color SealMunin;
    private static readonly Color SealGold;
    /// <summary>
    /// This list collects rune names, as strings.
    /// </summary>
    private static readonly List<string> _freshRunes = new();
    private static int _runesDrawnFor;
#endif
    private static int _runeTight;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly float[] TightRuneH;
    private static readonly float[] TightRuneGap;
    private static readonly int[] TightHeadPad;
    private static readonly float[] TightColGap;
    private static readonly int[] TightGoldCols;
    private static readonly float[] TightGoldW;
    private static readonly float[] TightGoldH;
    private static readonly float[] TightGoldStone;
    private static readonly float[] TightBindH;
    private static readonly string[] StoneNames;
    private static readonly Color[] StoneGlow;
    private static readonly Vector2[] StoneGem;
    private static readonly Dictionary<int, Material> _glowMats = new();
#endif
    private static int _sagaPart;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static string _sagaChapter;
    private static readonly Dictionary<string, string> _sagaEntry = new();
    private static readonly Color SLabel;
    private static readonly Color SGood;
    private static readonly Color SBad;
    private static readonly Color SWarn;
    private static readonly Color SDotGood;
    private static readonly Color SDotWarn;
    private static readonly Color SDotBad;
    private static readonly Color SPaperDotGood;
    private static readonly Color SPaperDotWarn;
    private static readonly Color SPaperDotBad;
    private static readonly Color SRust;
    private static readonly Color SSaid;
    private static readonly Color SName;
    private static readonly Color SNowWord;
    private static readonly Color SPill;
    private static readonly Color SCardLit;
    private static readonly Color SCard;
    private static readonly Color STabOn;
    private static readonly Color STabOff;
    private static readonly Color STabOnInk;
    private static readonly Color STabOffInk;
    private static readonly Color STabRule;
    private static readonly Color STipFill;
    private static readonly Color[] SAttitudeWord;
#endif
    private static GameObject _sheetRoot;
    private static Sheet _sheet;
    private static RectTransform _sheetScroll;
    private static RectTransform _sheetBody;
    private static RectTransform _sheetTabs;
    private static RectTransform _sheetTip;
    private static RectTransform _sheetEdge;
    private static TMP_Text _sheetTipText;
    private static TMP_Text _sheetTipHead;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    /// <summary>
    /// This set holds strings, so a string added more than once is kept only once.
    /// </summary>
    private static readonly HashSet<string> _noWhy = new();
    internal static readonly Color TipFill;
    internal static readonly Color TipTitle;
#endif
    private static GameObject _talkRoot;
    private static System.Action<int> _talkPick;
    private static System.Action _talkClose;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color TCutHugin;
    private static readonly Color TCutMunin;
    private static readonly Color TAsideHugin;
    private static readonly Color TAsideMunin;
#endif
    internal static bool TalkInstant;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly List<KeyValuePair<string, bool>> TalkNotes = new();
    private static readonly Color TUp;
    private static readonly Color TDown;
    private static readonly Color TBlock;
    private static readonly Color TBlockInk;
    private static readonly Color TPaper;
    private static readonly Color TStoryInk;
    private static readonly Color TStoryFill;
    private static readonly Color TStoryEdge;
    private static readonly Color TSeal;
    private static readonly Color TScrap;
    private static readonly Color TTime;
    private static readonly Color THave;
    private static readonly Color TMind;
#endif
    private static string _talkWho;
    private static TalkFlow _talkFlow;
    private static RectTransform _talkSaid;
    private static RectTransform _talkLow;
    private static RectTransform _talkScroll;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Dictionary<int, Image> _talkFills = new();
    private static readonly HashSet<string> _topMissing = new();
#endif
    private static TalkAlertLook _alert;
    private static RectTransform _talkPaper;
    private static float _alertUntil;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly Color RInk;
    private static readonly Color RLine;
    private static readonly Color RNow;
    private static readonly Color RYou;
    private static readonly Color RTick;
    private static readonly Color RWord;
    private static readonly Color RWordCut;
    private static readonly Color RCard;
#endif
    private static GameObject _twRoot;
    private static RectTransform _twPanel;
    private static TreeView _twAt;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static string _twStamp;
    private static string _twSaid;
#endif
    private static float _twNext;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static readonly List<string> _twMix = new();
    private static readonly Color[] TreeLight;
    private static readonly Color[] TreeSheet;
    private static readonly string[] TreeStoneArt;
    private static readonly string[] TreeStoneRune;
    private static readonly Color[] TreeStoneInk;
    private static readonly Color[] GodInk;
    private static readonly string[] GodSocket;
    private static readonly Color SignInk;
    private static readonly WinTip TreeTip;
    /// <summary>
    /// These lookups are internal and keyed by string, so other parts of the mod can fill or read
    /// short descriptions.
    /// </summary>
    internal static readonly Dictionary<string, string> ShortWhat = new();
    internal static readonly Dictionary<string, string> ShortHow = new();
#endif
    private static bool? _wordsFor;
    private static Vector2 _wordsAt;
    // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    private static int _wordsEdit;
#endif
    private static bool _wordsForget;
    private static TMP_InputField _teachField;
}
