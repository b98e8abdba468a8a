using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        static readonly string[] TabNamesSrc = Lang.Keys("Ворони", "Дари", "Розвиток", "Образ", "Шлях Одіна", "Підгонка");

        // Tree window: the runes laid on the roots, and the last weave's answer.
        static string _twStamp = "", _twSaid = "";
        static readonly List<string> _twMix = new List<string>();

        static readonly Color Ink = BookArt.Ink, InkSoft = BookArt.InkSoft, Brown = BookArt.Brown,
                              Caption = BookArt.Caption, GoldInk = BookArt.GoldInk, Good = BookArt.Good,
                              Bad = BookArt.Bad, Gold = BookArt.Gold, Paper = BookArt.Paper,
                              Muted = BookArt.Muted, SealInk = C("#f6e6c8");
        /// <summary>
        /// Ink pulled 45% of the way toward grey.
        /// </summary>
        static readonly Color InkGrey = Color.Lerp(BookArt.Ink, C("#8a8580"), 0.45f);

        // Ink per zone, worst first.
        static readonly string[] ZoneInk = { "#8E1E1E", "#8E1E1E", "#9a6a20", "#5a7a3a", "#7a5a8a" };
        // Brush per zone, worst first.
        static readonly string[] ZoneBrush =
            { "brush-sat-hungry", "brush-sat-hungry", "brush-sat-warn", "brush-sat-ok", "brush-sat-ok" };
        static readonly List<Action> Live = new List<Action>();
        internal static float SizePct = 90f;
        static readonly string[] TraitCaptionSrc = Lang.Keys("Характер", "Хист", "Примха");
        /// <summary>
        /// One colour per trait caption, same order as TraitCaptionSrc.
        /// </summary>
        static readonly Color[] TraitInk = { C("#8a6420"), C("#2f5a2a"), C("#8E1E1E") };
        /// <summary>
        /// Five edges make four bands, 0–15, 15–40, 40–90 and 90–100, one per entry in ZoneTrack.
        /// </summary>
        static readonly float[] ZoneEdges = { 0f, 15f, 40f, 90f, 100f };
        static readonly string[] ZoneTrack = { "#8E1E1E", "#c08a3a", "#7a9a4a", "#7a5a8a" };
        static readonly Color DotReady = C("#5a9a4a"), DotWait = C("#d8a83a"), DotWeak = C("#b8322a");
        static int _releaseFrame = -1, _boundFrame = -10;
        static readonly Color MetLine = new Color(0.184f, 0.353f, 0.165f, 0.5f), MissLine = new Color(0.557f, 0.118f, 0.118f, 0.5f);
        /// <summary>
        /// Indexed together with BossShortSrc; both must stay in this order and the same length.
        /// </summary>
        static readonly string[] BossTrophies =           // Eikthyr ... The Fader, by cast order
            { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };
        static readonly string[] BossShortSrc = Lang.Keys("Ей", "Пр", "Кс", "Мд", "Яг", "Кр", "Фд");
        static readonly int[] _nickKind = { -1, -1 };         // picker: -1 closed, or the gem row open
        static readonly int[] _nickPage = { 0, 0 };
        /// <summary>
        /// One gem colour per nickname kind, in the order of NickKindTitleSrc and NickCaptionSrc.
        /// </summary>
        static readonly string[] NickGem =
            { "#8a9097", "#8a5ad0", "#d9a640", "#cf5330" };
        static readonly string[] NickKindTitleSrc = Lang.Keys("Прості", "За норовом", "Віхи", "Легендарні");
        static readonly Color NickDark = C("#2e2014"), NickRing = C("#a8843a"), NickLight = C("#f0dcae"),
                              NickPaper = new Color(0.54f, 0.42f, 0.24f, 0.07f);
        static readonly string[] NickCaptionSrc = Lang.Keys("прості й буденні", "за норовом", "за справи разом", "за подвиги");
        static int _step = 1;
        static readonly List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>> _fitFields =
            new List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>>();

        internal static int TipIconCols = 8;
        internal static float TipIconCell = 40f;
        static readonly Color PInk = C("#2a1c10"), PSoft = C("#6b5636"), PLabel = C("#a07f45"), PRule = C("#bba67e"), PEdge = C("#ac9672"), PDark = C("#2a1c10"), PGoldLine = C("#9f7f45"), PCream = C("#f5e8c8");
        static readonly Color FootInk = C("#ecd9b0"), FootSoft = C("#b49a6a");
        static readonly Color PlaqueInk = C("#e3c27c");
        static readonly string[] ZonePaperHex = { "#8E1E1E", "#9a4a16", "#7a5c08", "#2f5a2a", "#6A3F9E" };
        static readonly Color PHover = C("#a87d2c");

        static readonly Queue<Got> Letters = new Queue<Got>();
        internal static float LetterAutoOpen = 15f;
        static readonly Color LetterBack = new Color(0.78f, 0.66f, 0.5f, 1f);
        static string _nwStamp = "";
        static int _nwFeed = -1;
        static readonly Color NwInk = C("#ecd9b0"), NwSoft = C("#b49a6a"),
                              NwMark = C("#a08660"), NwDark = C("#1b130c");
        /// <summary>
        /// NwGroup, ArcFrom and ArcCw are read by the same index, so all three hold four entries.
        /// </summary>
        static readonly Color[] NwGroup = { C("#d9574c"), C("#c9a77c"), C("#7fb27a"), C("#e2b54e") };
        static readonly float[] ArcFrom = { 10f, 170f, 190f, 350f };
        static readonly bool[] ArcCw = { true, false, true, false };
        static readonly Offer[] _nwOffer = new Offer[3];

        sealed class Rite
        {
            public Trust.Step Step;
            public bool Waking, Bar, Heads, Stones, Hung, All;
            public bool? HungRaw;
            public bool HungLive;
            public int Have, Met, Count;
            public float Distance = -1f;
            public string Missing, Off;
        }
        sealed class Axis
        {
            public string Name;
            public Func<Outfits.Fit, float> Get;
            public Action<Outfits.Fit, float> Set;
            public Func<int, float> Step;
            public bool Mul;
        }
        sealed class Card
        {
            public RectTransform Layer, Frame, Paper, Foot, FootWords;
            public float Width;
        }
        sealed class Got
        {
            public string From, Text, Line;
            public bool Munin;   // a letter from Munin himself, not a raven
        }
        sealed class Offer { public string Prefab; public int Count; }
#endif
        internal sealed class NwHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal Func<string> Text;
            public void OnPointerEnter(PointerEventData e) { _nwTipFn = Text; }
            /// <summary>
            /// The tip is cleared only if it is still this element's, so leaving an old element
            /// cannot wipe a tip another element has just set.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { if (_nwTipFn == Text) _nwTipFn = null; }
            void OnDisable() { if (_nwTipFn == Text) _nwTipFn = null; }   // a Rebuild must not strand the tip
        }
        // Older copy; 003_WeldaVex/src/RavenBook.21.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        internal sealed partial class NwDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            internal string Prefab;
            internal Sprite Icon;
        }
        static int _mKind = 0, _mRaven = -1;
        static string _mText = "";
        static int _mListVer = -1;

        static readonly List<string> _freshRunes = new List<string>();
        static int _runesDrawnFor = -1;

        // ---- the four rune prefabs ----

        static readonly string[] StoneNames = { "rune_freya", "rune_baldr", "rune_heimdall", "rune_gold" };
        static readonly Color[] StoneGlow =
        {
            C("#ffb3c4"), C("#ffe7a8"), C("#a8ecff"), C("#ffd76a"),
        };
        static readonly Vector2[] StoneGem =
        {
            new Vector2(0.03f, 0.01f), new Vector2(0.02f, 0f), new Vector2(0f, 0.03f), new Vector2(0.07f, 0.03f),
        };
        static readonly Dictionary<int, Material> _glowMats = new Dictionary<int, Material>();
#endif

        // Older copy; 003_WeldaVex/src/RavenBook.Talk.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        internal static void OpenTree(TreeView v)
        {
            if (IsOpen) Close();
            CloseNestWindow();
            OrdersMenu.CloseNow();
            // The game font is fetched lazily from the inventory screen, trying the recipe name
            // first and falling back to the player name.
            if (_gameFont == null && InventoryGui.instance != null)
            {
                TMP_Text source = InventoryGui.instance.m_recipeName != null ? InventoryGui.instance.m_recipeName : InventoryGui.instance.m_playerName;
                _gameFont = source != null ? source.font : null;
                BookArt.Fonts(_gameFont);
            }
            if (_twRoot == null)
            {
                _twRoot = new GameObject("RavenWatch_TreeWindow", typeof(RectTransform));
                Canvas canvas = _twRoot.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The high sorting order keeps this overlay above the book and other overlays that
                // use lower orders.
                canvas.sortingOrder = 30002;
                CanvasScaler scaler = _twRoot.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // A match value of 1 scales by height alone, so the layout keeps its 1080-unit
                // height on any aspect ratio.
                scaler.matchWidthOrHeight = 1f;
                _twRoot.AddComponent<GraphicRaycaster>();
                // The root is made once and kept across scene loads; later opens only reactivate
                // it.
                UnityEngine.Object.DontDestroyOnLoad(_twRoot);
                Image dim = Rect("Dim", _twRoot.transform).gameObject.AddComponent<Image>();
                Stretch(dim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                dim.color = new Color(0f, 0f, 0f, 0.4f);
            }
            // The laid runes survive reopening the same tree and are dropped only when a different
            // tree is opened. The stamp and answer are always reset.
            if (_twAt != v) _twMix.Clear();
            _twAt = v;
            _twStamp = "";
            _twSaid = "";
            _twRoot.SetActive(true);
            TreeWindowDraw();
        }

        internal static void CloseTreeWindow()
        {
            if (_twRoot != null) _twRoot.SetActive(false);
            // Clearing the tree makes the tick stop early and closes the window; the laid runes
            // are dropped with it.
            _twAt = null;
            _twMix.Clear();
        }

        static void TreeWindowTick()
        {
            if (!TreeWindowOpen) return;
            Player player = Player.m_localPlayer;
            // The window closes on death, when the inventory or menu is up, on Escape, or once the
            // player leaves the tree.
            if (player == null || player.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible()
                || RavenKeys.Down(KeyCode.Escape) || _twAt == null || !_twAt.Near(player))
            {
                CloseTreeWindow();
                return;
            }
            // The close checks run every frame, but the redraw check is throttled to once every
            // 0.3 seconds of game time.
            if (Time.time < _twNext) return;
            _twNext = Time.time + 0.3f;
            if (TreeStamp(player) != _twStamp) TreeWindowDraw();
        }

        static string TreeStamp(Player p)
        {
            // The redraw key includes the rest time rounded up to whole minutes, so the countdown
            // forces at most one rebuild per minute: 61 seconds left gives 2, and 60 gives 1. The
            // answer is keyed by its length, not its text.
            return RuneBook.Version + ":" + WearCatalog.Stamp + ":" + string.Join("+", _twMix.ToArray()) + ":" + _twSaid.Length
                + ":" + Mathf.CeilToInt(RavenTree.RestLeft(p, _twAt.transform.position) / 60f)
                + ":" + SeatZone.Mine(p, _twAt.Perch).Count;
        }
#endif

        static void TreeWindowDraw()
        {
            Player player = Player.m_localPlayer;
            if (_twRoot == null || player == null || _twAt == null) return;
            // The stamp is taken before building, so the next tick compares against what this draw
            // showed.
            _twStamp = TreeStamp(player);
            if (_twPanel != null)
            {
                // Destroy only takes effect at the end of the frame, so the old panel is hidden
                // first; otherwise it would still draw and take clicks under the new one for this
                // frame.
                _twPanel.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_twPanel.gameObject);
            }
            _twPanel = Rect("Panel", _twRoot.transform);
            _twPanel.anchorMin = _twPanel.anchorMax = _twPanel.pivot = new Vector2(0.5f, 0.5f);
            _twPanel.sizeDelta = new Vector2(TwW, TwH);

            Image shadow = Img(_twPanel, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.5f));
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-30f, -36f), new Vector2(30f, 20f));
            RectTransform sheet = Rect("Sheet", _twPanel);
            Stretch(sheet, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Box(sheet, 10f, Paper, C("#a8843a"), 2f);
            sheet.gameObject.AddComponent<Button>();

            TMP_Text title = T(_twPanel, _twAt.Name.ToUpperInvariant(), 28f, Ink, F.Head, TextAlignmentOptions.TopLeft);
            title.characterSpacing = 8f;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            At(title.rectTransform, 36f, 24f, 800f, 40f);

            RectTransform close = Rect("Close", _twPanel);
            At(close, 948f, 20f, 30f, 30f);
            Image cross = Img(close, "Cross", BookArt.Cross, Muted);
            Stretch(cross.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
            Clickable(close.gameObject, CloseTreeWindow);

            RectTransform left = Rect("Left", _twPanel);
            At(left, 36f, 80f, 420f, 550f);
            VBox(left, 6f, TextAnchor.UpperLeft, 0, 0, 0, 0);
            TreeRunes(left, player);

            RectTransform right = Rect("Right", _twPanel);
            At(right, 500f, 80f, 464f, 550f);
            VBox(right, 10f, TextAnchor.UpperLeft, 0, 0, 0, 0);
            TreeRoots(right, player);
        }

        static void TreeRunes(RectTransform col, Player p)
        {
            RuneBook.Data book = RuneBook.Of(p);
            T(col, Lang.T("Руни, що горять"), 21f, Ink, F.Head, TextAlignmentOptions.TopLeft);
            int lit = 0;
            // Only rune kinds 0 to 2 are listed here, and kinds with no owned rune get no heading.
            for (int kind = 0; kind < 3; kind++)
            {
                var runes = new List<RuneDef>();
                foreach (RuneDef def in RuneBook.All)
                    if ((int)def.Kind == kind && book.Has(def.Id)) runes.Add(def);
                if (runes.Count == 0) continue;
                lit += runes.Count;
                T(col, Lang.T(RuneBook.KindTitles[kind]), 16f, Brown, F.Head, TextAlignmentOptions.TopLeft);
                RectTransform grid = Rect("Grid", col);
                GridLayoutGroup layout = grid.gameObject.AddComponent<GridLayoutGroup>();
                layout.cellSize = new Vector2(62f, 62f);
                layout.spacing = new Vector2(6f, 6f);
                layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                layout.constraintCount = 6;
                foreach (RuneDef def in runes) TreeRuneCell(grid, def);
            }
            // The count covers lit runes of every kind together. Below two, the click hint is
            // replaced by where runes come from.
            if (lit < 2)
            {
                T(col, Lang.T("Для в'язі треба хоча б дві руни, що горять. Руни дає Одін за доручення."), 15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            T(col, Lang.T("Клік по руні — покласти її на коріння або забрати. До трьох рун."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        static void TreeRuneCell(Transform grid, RuneDef r)
        {
            bool laid = _twMix.Contains(r.Id);
            RectTransform cell = Rect("Rune_" + r.Id, grid);
            // A laid rune, or one whose stone cannot be drawn, falls back to a flat torn card with
            // a glyph. The gold border marks it as laid.
            if (laid || !RuneStone(cell, (int)r.Kind, r.Glyph, 1, 13f, 24f))
            {
                Torn(cell, laid ? new Color(0.66f, 0.52f, 0.23f, 0.3f) : BookArt.Card, laid ? Gold : C("#a8843a"), laid ? 2.5f : 1.5f);
                TMP_Text glyph = T(cell, r.Glyph, 30f, laid ? GoldInk : Ink, F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 12f), Vector2.zero);
                glyph.raycastTarget = false;
            }
            TMP_Text name = T(cell, Lang.T(r.Name), 11f, Brown, F.Body, TextAlignmentOptions.Bottom);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 3f), new Vector2(-1f, 0f));
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.raycastTarget = false;
            // The id is copied into a local so the click handler holds this rune's id.
            string id = r.Id;
            Clickable(cell.gameObject, () =>
            {
                if (_twMix.Contains(id))
                    _twMix.Remove(id);
                else if (_twMix.Count > 0 && RuneBook.Def(_twMix[0]) != null && RuneBook.Def(_twMix[0]).Kind != r.Kind)
                    Tell(Lang.T("В'язь плететься з рун одного роду: лише Фреї, лише Бальдра або лише Геймдаля."));
                else if (_twMix.Count < 3)
                    _twMix.Add(id);
                else
                    Tell(Lang.T("Не більше трьох рун."));
                // Any change to the laid runes drops the last weave's answer, so it never sits
                // beside a mix it did not come from.
                _twSaid = "";
                TreeWindowDraw();
            });
        }

        static void TreeRoots(RectTransform col, Player p)
        {
            RuneBook.Data book = RuneBook.Of(p);
            Vector3 at = _twAt.transform.position;
            T(col, Lang.F("Це дерево {0}. Ті самі руни тут завжди сплітаються в ту саму в'язь, а на дереві іншого роду — в іншу.", Lang.T(RavenTree.KindNames[RavenTree.Kind(at)])), 15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            T(col, Lang.F("Клади руни одного роду. Це дерево {0}.", Lang.T(RavenTree.HowWeaves[RavenTree.Kind(at)])), 15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            T(col, Lang.T("Коріння"), 21f, Ink, F.Head, TextAlignmentOptions.TopLeft);

            RectTransform roots = Rect("Roots", col);
            HBox(roots, 10f, TextAnchor.MiddleCenter, 0, 0, 6, 6);
            Spring(roots);
            for (int i = 0; i < 3; i++)
            {
                if (i > 0)
                {
                    TMP_Text plus = T(roots, "+", 26f, A(Ink, 0.4f), F.Head, TextAlignmentOptions.TopLeft);
                    plus.textWrappingMode = TextWrappingModes.NoWrap;
                }
                // Empty slots past the laid runes get a null def and draw as blank rings.
                RootPlace(roots, i < _twMix.Count ? RuneBook.Def(_twMix[i]) : null, i == 2);
            }
            Spring(roots);

            var names = new List<string>();
            foreach (string id in _twMix)
            {
                RuneDef def = RuneBook.Def(id);
                if (def != null) names.Add(Lang.T(def.Name));
            }
            T(col, _twMix.Count == 0 ? Lang.T("Поклади на коріння дві або три руни, що горять.") : string.Join(" + ", names.ToArray()),
              17f, _twMix.Count >= 2 ? GoldInk : Ink, F.Head, TextAlignmentOptions.Top);

            float rest = RavenTree.RestLeft(p, at);
            bool seated = SeatZone.Mine(p, _twAt.Perch).Count > 0;
            // Weaving needs all three: the tree fully rested, at least one of the player's ravens
            // perched, and two or more runes laid.
            bool canWeave = rest <= 0f && seated && _twMix.Count >= 2;
            RectTransform weave = Rect("Weave", col);
            HBox(weave, 14f, TextAnchor.MiddleLeft, 0, 0, 4, 4);
            SealButton(weave, Lang.T("Сплести в'язь"), "plain", 104f, 15f, () =>
            {
                // A null return means success; only then are the runes taken off the roots.
                // 003 weaves the bind by standing the arena at the tree (BindArena), no longer by RavenTree.Mix.
                string error = BindArena.Begin(Player.m_localPlayer, _twAt, new List<string>(_twMix));
                if (error != null)
                    Tell(error);
                else
                {
                    _twSaid = "";
                    _twMix.Clear();
                }
                TreeWindowDraw();
            }, canWeave, canWeave ? 1f : 0.45f);
            // The note follows the same order as the checks: missing ravens are named before rest
            // time.
            string note = !seated ? Lang.T("Коріння мовчить, поки на дереві нема твоїх воронів. Посади їх вище, на стовбур.")
                        : rest > 0f ? Lang.F("Дерево спить після минулого разу. Ще {0}.", RavenAbilities.Span(rest))
                        : Lang.F("Після нової в'язі дерево спить {0} ігрові дні. Уже відома в'язь нічого не коштує.", Mathf.RoundToInt(RavenTree.RestDays));
            TMP_Text noteText = T(weave, note, 15f, !seated || rest > 0f ? Bad : InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            noteText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            if (_twSaid.Length > 0)
                T(col, _twSaid, 16f, GoldInk, F.Head, TextAlignmentOptions.TopLeft);

            RectTransform gap = Rect("Gap", col);
            Fixed(gap.gameObject, -1f, 4f);

            RectTransform head = Rect("Head", col);
            HBox(head, 6f, TextAnchor.LowerLeft, 0, 0, 0, 0);
            T(head, Lang.T("Знайдені в'язі"), MailTextSize, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            Spring(head);
            // The count includes ids the catalogue cannot resolve, even though those get no tile
            // below.
            TMP_Text found = T(head, Lang.F("знайдено: {0}", book.Binds.Count), 14f, Brown, F.Body, TextAlignmentOptions.BottomRight);
            found.textWrappingMode = TextWrappingModes.NoWrap;
            if (book.Binds.Count == 0)
            {
                T(col, Lang.T("Ще жодної. В'язь носиться, як руна: у «Образі» ворона."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            RectTransform binds = Rect("Binds", col);
            GridLayoutGroup layout = binds.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(140f, 38f);
            layout.spacing = new Vector2(6f, 6f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 3;
            foreach (string bindId in book.Binds)
            {
                WearDef bind = WearCatalog.FindBind(bindId);
                // Unknown bind ids are skipped instead of drawn as empty tiles.
                if (bind == null) continue;
                RectTransform tile = Rect("Bind", binds);
                Torn(tile, BookArt.Card, C("#7a5ab0"), 1.5f);
                TMP_Text label = T(tile, bind.Name + "  <size=75%><color=#7a6a50>" + Lang.T(WearCatalog.KindNames[(int)bind.Kind]) + "</color></size>",
                                   14f, Ink, F.Head, TextAlignmentOptions.Center);
                Stretch(label.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 2f), new Vector2(-4f, -2f));
                // Auto-sizing shrinks long names from 14 down to 9 points to fit the fixed 140 by
                // 38 cell.
                label.enableAutoSizing = true;
                label.fontSizeMin = 9f;
                label.fontSizeMax = 14f;
            }
            T(col, Lang.T("В'язь носиться, як руна: у «Образі» ворона."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        static void RootPlace(RectTransform row, RuneDef r, bool third)
        {
            RectTransform place = Rect("Root", row);
            Fixed(place.gameObject, 84f, 84f);
            // When the stone draws, it is the click target and the plain ring is skipped.
            if (r != null && RuneStone(place, (int)r.Kind, r.Glyph, 2, 0f, 36f))
            {
                string rid = r.Id;
                Clickable(place.gameObject, () =>
                {
                    _twMix.Remove(rid);
                    _twSaid = "";
                    TreeWindowDraw();
                });
                return;
            }
            // The optional third slot gets a fainter ring than the two required ones.
            Image ring = Img(place, "Ring", BookArt.Circle, r != null ? Gold : A(Ink, third ? 0.18f : 0.35f));
            Stretch(ring.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image fill = Img(place, "Fill", BookArt.Circle, r != null ? C("#3a2c1c") : C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fill.raycastTarget = false;
            TMP_Text glyph = T(place, r != null ? r.Glyph : third ? Lang.T("за бажанням") : "", r != null ? 38f : 12f,
                               r != null ? Gold : A(Ink, 0.35f), r != null ? F.Rune : F.Italic, TextAlignmentOptions.Center);
            Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 6f), new Vector2(-6f, -6f));
            glyph.raycastTarget = false;
            if (r == null) return;
            string id = r.Id;
            // Clicking a filled ring takes that rune back off the roots.
            Clickable(ring.gameObject, () =>
            {
                _twMix.Remove(id);
                _twSaid = "";
                TreeWindowDraw();
            });
        }

        /// <summary>
        /// Any failure to open the link is swallowed, so the click cannot throw into the UI.
        /// </summary>
        static void bdz() { try { Application.OpenURL(DiscordUrl); } catch { } }
        static string bea() => Lang.T("Відкриє наш сервер RavenWatch у Discord: пиши туди про баги, ідеї й помилки в словах воронів.");
        static void beb() => _help.gameObject.SetActive(false);

        static void bec() => _help.gameObject.SetActive(false);
        static string bed() => Lang.T("Закрити");
        /// <summary>
        /// Outfits are left before the flag changes, then the current tab is redrawn with the new
        /// choice.
        /// </summary>
        static void ber(bool w) { LeaveOutfits(); _dressMunin = w; Show(_tab, true); }
    }
}
