/*
 * Holds the shared tables of the book's partial class (colours, art names and captions, mostly
 * kept as parallel arrays matched by index), per-window state fields, and small UI helpers. Nest
 * window drag-and-drop runs through static fields: NwDrag stores the dragged prefab in _nwDragging
 * and moves a ghost icon under _nwRoot, and NwDrop hands that prefab to AddOffer and redraws the
 * window. WinTip keeps one tooltip box per instance: WinTipHover sets its text function on pointer
 * events, and Tick lays the box out and places it. ScreenPlate builds an overlay canvas on its
 * first Set, and ScreenPlateLife hides it once Place stops being called. BookRaycaster lifts both
 * raycaster priorities so its hits sort ahead.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// The Raven Book: an ink book with a chapter per tab.
    /// </summary>
    internal static partial class RavenBook
    {
        /// <summary>
        /// Six captions, run through Lang.Keys once during type initialisation.
        /// </summary>
        internal static readonly string[] TabNamesSrc = Lang.Keys(new[] { "Ворони", "Дари", "Розвиток", "Образ", "Шлях Одіна", "Підгонка" });

        // --- tabs ----------------------------------------------------------
        // The page colours are one shared source with BookArt.
        internal static readonly Color Ink = BookArt.Ink;
        /// <summary>
        /// Color is a value type, so each of these fields takes a copy of the BookArt value when
        /// RavenBook is first initialised, and a later change to a BookArt field would not reach
        /// them.
        /// </summary>
        internal static readonly Color InkSoft = BookArt.InkSoft;
        internal static readonly Color Brown = BookArt.Brown;
        internal static readonly Color Caption = BookArt.Caption;
        internal static readonly Color GoldInk = BookArt.GoldInk;
        internal static readonly Color Good = BookArt.Good;
        internal static readonly Color Bad = BookArt.Bad;
        internal static readonly Color Gold = BookArt.Gold;
        internal static readonly Color Paper = BookArt.Paper;
        internal static readonly Color Muted = BookArt.Muted;

        /// <summary>
        /// Text style passed to T; in this file ScreenPlate and WinTip use Head for titles and Body
        /// for descriptions and tooltip text.
        /// </summary>
        private enum F
        {
            Head,
            Body,
            Italic,
            Rune,
        }

        private enum LState
        {
            Appear,
            Closed,
            Opening,
            Open,
            Folding,
        }

        internal static readonly Color SealInk = C("#f6e6c8");

        /// <summary>
        /// Five hex colours, the same count as ZoneBrush and ZonePaperHex; the first two entries
        /// take the class constant BadHex.
        /// </summary>
        static readonly string[] ZoneInk =
        {
            BadHex,
            BadHex,
            "#9a6a20",
            "#5a7a3a",
            "#7a5a8a",
        };

        // --- stamp bar -----------------------------------------------------
        static readonly string[] ZoneBrush =
        {
            "brush-sat-hungry",
            "brush-sat-hungry",
            "brush-sat-warn",
            "brush-sat-ok",
            "brush-sat-ok",
        };

        internal static readonly List<Action> Live = new List<Action>();

        internal static float SizePct = 90f;
        /// <summary>
        /// Paired by index with SideTicks (six each, e.g. "PostParcel" with PostParcel.Guard), so
        /// adding a side window means adding an entry at the same position in both arrays.
        /// </summary>
        internal static readonly string[] SideNames =
        {
            "NestWindow",
            "Letter",
            "PostParcel",
            "TreeWindow",
            "BindResult",
            "ChampionBar",
        };

        static readonly Action[] SideTicks =
        {
            NestWindowTick,
            LetterTick,
            PostParcel.Guard,
            TreeWindowTick,
            BindResultTick,
            ChampionBarTick,
        };

        // --- class page -----------------------------------------------------
        internal static readonly string[] TraitCaptionSrc = Lang.Keys(new[] { "Характер", "Хист", "Примха" });
        /// <summary>
        /// Three colours, one for each of the three TraitCaptionSrc captions, in the same order;
        /// the third reuses BadHex.
        /// </summary>
        internal static readonly Color[] TraitInk =
        {
            C("#8a6420"),
            C("#2f5a2a"),
            C(BadHex),
        };

        /// <summary>
        /// Five edges from 0 to 100 bound four bands, as many as ZoneTrack has colours; the middle
        /// edge reuses the constant NwColTop.
        /// </summary>
        static readonly float[] ZoneEdges =
        {
            0f,
            15f,
            NwColTop,
            90f,
            100f,
        };

        static readonly string[] ZoneTrack =
        {
            BadHex,
            "#c08a3a",
            "#7a9a4a",
            "#7a5a8a",
        };

        static readonly Color DotReady = C("#5a9a4a");

        static readonly Color DotWait = C("#d8a83a");

        static readonly Color DotWeak = C("#b8322a");

        static int _releaseFrame = -1;

        static int _boundFrame = -10;
        static readonly Color MetLine = new Color(0.184f, 0.353f, 0.165f, 0.5f);

        static readonly Color MissLine = new Color(0.557f, 0.118f, 0.118f, 0.5f);

        // --- totems page ------------------------------------------------------
        static readonly string[] BossTrophies =
        {
            "TrophyEikthyr",
            "TrophyTheElder",
            "TrophyBonemass",
            "TrophyDragonQueen",
            "TrophyGoblinKing",
            "TrophySeekerQueen",
            "TrophyFader",
        };

        /// <summary>
        /// Seven short labels, one for each BossTrophies entry in the same order.
        /// </summary>
        static readonly string[] BossShortSrc = Lang.Keys(new[] { "Ей", "Пр", "Кс", "Мд", "Яг", "Кр", "Фд" });

        // --- nicknames page ---
        static readonly int[] _nickKind = { -1, -1 };

        /// <summary>
        /// Two slots, matching the two entries of _nickKind, which both start at -1.
        /// </summary>
        static readonly int[] _nickPage = new int[2];

        /// <summary>
        /// Four gem colours, matching the four NickKindTitleSrc titles and the four NickCaptionSrc
        /// captions by index.
        /// </summary>
        static readonly string[] NickGem =
        {
            "#8a9097",
            "#8a5ad0",
            "#d9a640",
            "#cf5330",
        };

        static readonly string[] NickKindTitleSrc = Lang.Keys(new[] { "Прості", "За норовом", "Віхи", "Легендарні" });

        static readonly string[] NickCaptionSrc = Lang.Keys(new[] { "прості й буденні", "за норовом", "за справи разом", "за подвиги" });

        static readonly Color NickDark = C("#2e2014");

        static readonly Color NickRing = C("#a8843a");

        static readonly Color NickLight = C("#f0dcae");

        static readonly Color NickPaper = new Color(0.54f, 0.42f, 0.24f, 0.07f);

        // --- morph page ---
        static int _step = 1;

        /// <summary>
        /// Each input field is kept with the getter that reads its value from an Outfits.Fit.
        /// </summary>
        static readonly List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>> _fitFields = new List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>>();

        static readonly int TipIconCols = 8;

        /// <summary>
        /// Shares the constant NwColTop, which also sets the middle edge of ZoneEdges.
        /// </summary>
        internal static readonly float TipIconCell = NwColTop;

        internal static readonly Color InkGrey = Color.Lerp(BookArt.Ink, C("#8a8580"), 0.45f);

        static readonly string[] KnotArt = { "tree_knot_icy", "tree_knot_green", "tree_knot_charred" };

        /// <summary>
        /// The rows hold two, three and four entries in turn; in every entry x and y stay within
        /// about ±0.13, while z runs from -12 to 12.
        /// </summary>
        internal static readonly Vector3[][] HeapAt =
        {
            new[] { new Vector3(-0.11f, -0.05f, -12f), new Vector3(0.12f, 0.05f, 10f) },
            new[] { new Vector3(-0.12f, -0.09f, -10f), new Vector3(0.13f, -0.09f, 12f), new Vector3(0f, 0.11f, -4f) },
            new[]
            {
                new Vector3(-0.11f, 0.1f, -8f),
                new Vector3(0.12f, 0.1f, 9f),
                new Vector3(-0.11f, -0.12f, 6f),
                new Vector3(0.12f, -0.12f, -10f),
            },
        };

        /// <summary>
        /// Unlike most colours here, this group is not readonly, so any code in the class can
        /// reassign it at run time.
        /// </summary>
        static Color PInk = C("#2a1c10");

        static Color PSoft = C("#6b5636");

        static Color PLabel = C("#a07f45");

        static Color PRule = C("#bba67e");

        static Color PEdge = C("#ac9672");

        static Color PDark = C("#2a1c10");

        static Color PGoldLine = C("#9f7f45");

        static Color PCream = C("#f5e8c8");

        static Color FootInk = C("#ecd9b0");

        static Color FootSoft = C("#b49a6a");

        static Color PlaqueInk = C("#e3c27c");

        static readonly string[] ZonePaperHex =
        {
            BadHex,
            "#9a4a16",
            "#7a5c08",
            "#2f5a2a",
            "#6A3F9E",
        };

        static Color PHover = C("#a87d2c");

        static float ChampionBarReach = 45f;
        static int _cbHpWas = -1;
        static int _cbMaxWas = -1;

        static readonly Queue<Got> Letters = new Queue<Got>();
        static float LetterAutoOpen = 15f;

        static readonly Color LetterBack = new Color(0.78f, 0.66f, 0.5f, 1f);

        static string _nwStamp = "";

        static int _nwFeed = -1;

        static readonly Color NwInk = C("#ecd9b0");

        static readonly Color NwSoft = C("#b49a6a");

        static readonly Color NwMark = C("#a08660");

        static readonly Color NwDark = C("#1b130c");

        static readonly Color[] NwGroup =
        {
            C("#d9574c"),
            C("#c9a77c"),
            C("#7fb27a"),
            C("#e2b54e"),
        };

        /// <summary>
        /// Paired with ArcCw by index: 10 and 170 mirror each other about 90, and 190 and 350
        /// mirror each other about 270, and in each mirrored pair one turns clockwise and the other
        /// does not.
        /// </summary>
        static readonly float[] ArcFrom =
        {
            10f,
            170f,
            190f,
            350f,
        };

        static readonly bool[] ArcCw =
        {
            true,
            false,
            true,
            false,
        };

        /// <summary>
        /// Three offer slots; NwDrop passes its own Index to AddOffer along with the dragged
        /// prefab.
        /// </summary>
        static readonly Offer[] _nwOffer = new Offer[3];

        static readonly WinTip NestTip = new WinTip(380f);

        static int _mKind = 0;
        static int _mRaven = -1;
        static string _mText = "";
        static int _mListVer = -1;

        static readonly List<string> _freshRunes = new List<string>();

        static int _runesDrawnFor = -1;

        /// <summary>
        /// Four stones, matched by index with StoneGlow and StoneGem.
        /// </summary>
        static readonly string[] StoneNames = { "rune_freya", "rune_baldr", "rune_heimdall", "rune_gold" };

        static readonly Color[] StoneGlow = { C("#ffb3c4"), C("#ffe7a8"), C("#a8ecff"), C("#ffd76a") };

        static readonly Vector2[] StoneGem =
        {
            new Vector2(0.03f, 0.01f),
            new Vector2(0.02f, 0f),
            new Vector2(0f, 0.03f),
            new Vector2(0.07f, 0.03f),
        };

        /// <summary>
        /// Materials cached by an int key, so each material is created once and reused.
        /// </summary>
        static readonly Dictionary<int, Material> _glowMats = new Dictionary<int, Material>();

        static readonly Color TipFill = new Color(0.085f, 0.066f, 0.045f, 0.96f);

        static readonly Color TipTitle = new Color(0.91f, 0.78f, 0.5f);

        static string _twStamp = "";
        static string _twSaid = "";
        static readonly List<string> _twMix = new List<string>();

        /// <summary>
        /// Three entries, matched by index with TreeSheet, TreeStoneArt, TreeStoneRune,
        /// TreeStoneInk, GodInk, GodSocket and KnotArt.
        /// </summary>
        static readonly Color[] TreeLight = { C("#a8d8f0"), C("#a8d878"), C("#f0a060") };

        static readonly Color[] TreeSheet = { C("#0d1620"), C("#0f1a10"), C("#1b1009") };

        static readonly string[] TreeStoneArt = { "tree_btn_icy", "tree_btn_green", "tree_btn_charred" };

        static readonly string[] TreeStoneRune = { "ᛁ", "ᛒ", "ᚲ" };

        static readonly Color[] TreeStoneInk = { C("#eef6ff"), C("#eef2d8"), C("#f0c890") };

        static readonly Color[] GodInk = { C("#e7a0d8"), C("#e8c07a"), C("#8cc0f0") };

        static readonly string[] GodSocket = { "tree_socket_f", "tree_socket_b", "tree_socket_h" };

        static readonly Color SignInk = C("#8a4a1a");

        internal static readonly WinTip TreeTip = new WinTip(RingH);

        /// <summary>
        /// The "chain" text carries a {0} composite-format slot, so it has to go through a
        /// formatter with a value; the other texts have no slot.
        /// </summary>
        static readonly Dictionary<string, string> ShortWhat = new Dictionary<string, string>
        {
            { "flash", Lang.K("спалах вогню обпікає ворогів довкола") },
            { "frost", Lang.K("морозна хвиля сковує ворогів") },
            { "chain", Lang.K("блискавка б'є {0} найближчих ворогів") },
            { "heal", Lang.K("тебе лікує") },
            { "poison", Lang.K("хмара отрути труїть ворогів") },
            { "vanish", Lang.K("вороги (крім босів) тебе гублять") },
            { "leech", Lang.K("твої удари лікують тебе") },
            { "shield", Lang.K("тебе закриває щит") },
            { "gust", Lang.K("вихор відкидає ворогів") },
        };

        static readonly Dictionary<string, string> ShortHow = new Dictionary<string, string>
        {
            { "radius", Lang.K("ширше") },
            { "duration", Lang.K("довше") },
            { "double", Lang.K("часом двічі") },
            { "allyheal", Lang.K("і лікує друзів") },
            { "recharge", Lang.K("швидше заряджається") },
            { "night", Lang.K("уночі сильніше") },
            { "blood", Lang.K("за кров — удвічі сильніше") },
            { "power", Lang.K("сильніше") },
        };

        /// <summary>
        /// Distance starts at -1 rather than 0, so a distance that was never set stays apart from a
        /// real zero; the nullable HungRaw likewise keeps a third, unset state apart from true and
        /// false.
        /// </summary>
        private sealed class Rite
        {
            public Trust.Step Step;
            public bool Waking;
            public bool Bar;
            public bool Heads;
            public bool Stones;
            public bool Hung;
            public bool All;
            public bool? HungRaw;
            public bool HungLive;
            public int Have;
            public int Met;
            public int Count;
            public string Missing;
            public string Off;
            public float Distance = -1f;
        }

        /// <summary>
        /// Get and Set read and write one float of an Outfits.Fit, and Step turns an int into a
        /// float amount.
        /// </summary>
        private sealed class Axis
        {
            public string Name;
            public Func<Outfits.Fit, float> Get;
            public Action<Outfits.Fit, float> Set;
            public Func<int, float> Step;
            public bool Mul;
        }

        private sealed class Card
        {
            public RectTransform Layer;
            public RectTransform Frame;
            public RectTransform Paper;
            public RectTransform Foot;
            public RectTransform FootWords;
            public float Width;
        }

        private sealed class Got
        {
            public string From;
            public string Text;
            public string Line;
            public bool Munin;
        }

        /// <summary>
        /// A prefab name and a count for one of the three _nwOffer slots.
        /// </summary>
        private sealed class Offer
        {
            public string Prefab;
            public int Count;
        }

        /// <summary>
        /// Sits on a draggable icon; the dragged prefab and the ghost image are static fields of
        /// RavenBook, so only one drag is tracked at a time.
        /// </summary>
        internal sealed class NwDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            internal string Prefab;
            internal Sprite Icon;

            public void OnBeginDrag(PointerEventData e)
            {
                // The prefab is stored before the null checks, so a drag with no root or no icon
                // can still be dropped; only the ghost image is skipped.
                RavenBook._nwDragging = Prefab;
                if (RavenBook._nwRoot == null || Icon == null)
                {
                    return;
                }
                // A ghost left from an earlier drag is destroyed first, so only one image follows
                // the pointer.
                if (RavenBook._nwGhost != null)
                {
                    UnityEngine.Object.Destroy(RavenBook._nwGhost.gameObject);
                }
                RavenBook._nwGhost = RavenBook.Rect("Ghost", RavenBook._nwRoot.transform);
                RavenBook._nwGhost.sizeDelta = new Vector2(52f, 52f);
                Image img = RavenBook._nwGhost.gameObject.AddComponent<Image>();
                img.sprite = Icon;
                img.preserveAspect = true;
                // With raycasting off, the ghost under the pointer does not catch the drop itself,
                // and the NwDrop beneath it gets OnDrop.
                img.raycastTarget = false;
                img.color = new Color(1f, 1f, 1f, 0.85f);
                // Places the ghost at the pointer at once, instead of leaving it at its default
                // place until the first move.
                OnDrag(e);
            }

            public void OnDrag(PointerEventData e)
            {
                if (RavenBook._nwGhost == null)
                {
                    return;
                }
                Vector2 local;
                // A null camera converts the point the way a Screen Space Overlay canvas expects.
                RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)RavenBook._nwRoot.transform, e.position, null, out local);
                // Centre anchors make anchoredPosition an offset from the root's centre, which
                // matches the local point when the root's pivot is centred.
                RavenBook._nwGhost.anchorMin = RavenBook._nwGhost.anchorMax = new Vector2(0.5f, 0.5f);
                RavenBook._nwGhost.anchoredPosition = local;
            }

            public void OnEndDrag(PointerEventData e)
            {
                if (RavenBook._nwGhost != null)
                {
                    UnityEngine.Object.Destroy(RavenBook._nwGhost.gameObject);
                }
                RavenBook._nwGhost = null;
                // Unity's input module sends OnDrop to the target before OnEndDrag to the source,
                // so NwDrop still sees the prefab; clearing it here keeps a drop that missed every
                // slot from leaving the prefab set.
                RavenBook._nwDragging = null;
            }
        }

        internal sealed class NwDrop : MonoBehaviour, IDropHandler
        {
            internal int Index;

            public void OnDrop(PointerEventData e)
            {
                Player p = Player.m_localPlayer;
                // A drop with no local player, or with nothing dragged from an NwDrag, is ignored.
                if (p == null || string.IsNullOrEmpty(RavenBook._nwDragging))
                {
                    return;
                }
                // Holding either Shift key asks for int.MaxValue instead of one; how much is
                // actually taken is left to AddOffer.
                bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // A non-null result is shown to the player through Tell, while null means there is
                // nothing to report.
                string why = RavenBook.AddOffer(p, RavenBook._nwDragging, all ? int.MaxValue : 1, Index);
                if (why != null)
                {
                    RavenBook.Tell(why);
                }
                RavenBook._nwDragging = null;
                // Redraws the window so the slot shows the new offer without waiting for another
                // refresh.
                RavenBook.NestWindowDraw();
            }
        }

        /// <summary>
        /// An on-screen text plate that builds its canvas on the first Set and stays visible only
        /// while Place is called every frame.
        /// </summary>
        internal sealed class ScreenPlate
        {
            private readonly string _name;
            private readonly int _order;
            private GameObject _root;
            private RectTransform _box;
            private RectTransform _rule;
            private TMP_Text _title;
            private TMP_Text _desc;
            private string _t;
            private string _d;
            private float _w;
            private float _s;
            private float _h;
            /// <summary>
            /// Starting at -10 keeps a plate that was made but never placed hidden: at frame 100,
            /// ScreenPlateLife sees 100 - (-10) = 110, which is more than 1.
            /// </summary>
            internal int Shown = -10;

            internal ScreenPlate(string name, int order)
            {
                _name = name;
                _order = order;
            }

            private void Make()
            {
                RavenBook.EnsureGameFont();
                _root = new GameObject(_name, typeof(RectTransform));
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = _order;
                // The root survives scene loads, so the plate is built only once per session.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _root.AddComponent<ScreenPlateLife>().Plate = this;
                _box = RavenBook.Rect("Plate", _root.transform);
                // A top-left anchor and pivot let x run right and the negated y run down from the
                // top-left corner of the screen.
                _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0f, 1f);
                RavenBook.TipPlate(_box, 10f);
                _title = RavenBook.T(_box, "", 17f, RavenBook.TipTitle, RavenBook.F.Head, TextAlignmentOptions.TopLeft);
                _rule = RavenBook.Rect("Rule", _box);
                Image rule = _rule.gameObject.AddComponent<Image>();
                rule.color = RavenBook.A(RavenBook.Gold, 0.3f);
                rule.raycastTarget = false;
                _desc = RavenBook.T(_box, "", 14f, BookArt.TipInk, RavenBook.F.Body, TextAlignmentOptions.TopLeft);
                foreach (RectTransform r in new[] { _title.rectTransform, _rule, _desc.rectTransform })
                {
                    r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
                }
                // With raycasting off, the plate never blocks clicks on anything beneath it.
                foreach (Image img in _root.GetComponentsInChildren<Image>(true))
                {
                    img.raycastTarget = false;
                }
            }

            internal float Set(string title, string desc, float w, float s)
            {
                if (_root == null)
                {
                    Make();
                }
                // If all four inputs match the last call, the cached height comes back with no new
                // layout; the comparison uses the raw title and description, before Grammar.Fix is
                // applied.
                if (title == _t && desc == _d && w == _w && s == _s)
                {
                    return _h;
                }
                _t = title;
                _d = desc;
                _w = w;
                _s = s;
                title = Grammar.Fix(title);
                desc = Grammar.Fix(desc);
                bool hasTitle = !string.IsNullOrEmpty(title);
                bool hasDesc = !string.IsNullOrEmpty(desc);
                // Stacks the parts from the top: for s = 1 and w = 300, pad is 14 and inner is
                // 272, y starts at 10, a 20-high title brings it to 30, the rule gap brings it to
                // 35 and then 41, a 40-high description brings it to 81, and the height is 92.
                float pad = 14f * s;
                float inner = w - 2f * pad;
                float y = 10f * s;
                _title.gameObject.SetActive(hasTitle);
                _rule.gameObject.SetActive(hasTitle && hasDesc);
                _desc.gameObject.SetActive(hasDesc);
                if (hasTitle)
                {
                    _title.fontSize = 17f * s;
                    _title.text = title;
                    float th = _title.GetPreferredValues(title, inner, 0f).y;
                    _title.rectTransform.anchoredPosition = new Vector2(pad, -y);
                    _title.rectTransform.sizeDelta = new Vector2(inner, th);
                    y += th;
                    if (hasDesc)
                    {
                        y += 5f * s;
                        _rule.anchoredPosition = new Vector2(pad, -y);
                        // The rule is at most 140·s wide and at least one unit high, so it stays
                        // visible at small scales.
                        _rule.sizeDelta = new Vector2(Mathf.Min(inner, 140f * s), Mathf.Max(1f, s));
                        y += 6f * s;
                    }
                }
                if (hasDesc)
                {
                    _desc.fontSize = 14f * s;
                    _desc.text = desc;
                    float dh = _desc.GetPreferredValues(desc, inner, 0f).y;
                    _desc.rectTransform.anchoredPosition = new Vector2(pad, -y);
                    _desc.rectTransform.sizeDelta = new Vector2(inner, dh);
                    y += dh;
                }
                _h = y + 11f * s;
                _box.sizeDelta = new Vector2(w, _h);
                return _h;
            }

            /// <summary>
            /// Does nothing until Set has built the plate; each call stamps the frame so
            /// ScreenPlateLife keeps the plate shown.
            /// </summary>
            internal void Place(float x, float y)
            {
                if (_root == null)
                {
                    return;
                }
                _box.anchoredPosition = new Vector2(x, -y);
                Shown = Time.frameCount;
                if (!_root.activeSelf)
                {
                    _root.SetActive(true);
                }
            }

            internal void Hide()
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
            }
        }

        internal sealed class ScreenPlateLife : MonoBehaviour
        {
            internal ScreenPlate Plate;

            private void LateUpdate()
            {
                // A gap of more than one frame allows for a Place made later in the previous
                // frame; the plate hides once two frames pass without a Place.
                if (Plate != null && Time.frameCount - Plate.Shown > 1)
                {
                    Plate.Hide();
                }
            }
        }

        /// <summary>
        /// Builds its box lazily under whatever root the first Tick gets, and polls the hovered
        /// text function rather than storing text.
        /// </summary>
        internal sealed class WinTip
        {
            private readonly float _width;
            private RectTransform _box;
            private TMP_Text _text;
            private Func<string> _fn;
            private Func<string> _asked;
            private string _said;
            private float _askAt;

            internal WinTip(float width)
            {
                _width = width;
            }

            internal Func<string> Fn
            {
                get { return _fn; }
                set { _fn = value; }
            }

            /// <summary>
            /// The element needs a raycast target to get pointer events, so an element with no
            /// Graphic gets a fully transparent Image. An existing WinTipHover is reused, so
            /// attaching again replaces the text function.
            /// </summary>
            internal void Attach(GameObject g, Func<string> text)
            {
                Graphic graphic = g.GetComponent<Graphic>();
                if (graphic != null)
                {
                    graphic.raycastTarget = true;
                }
                else
                {
                    g.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                }
                WinTipHover hover = g.GetComponent<WinTipHover>();
                if (hover == null)
                {
                    hover = g.AddComponent<WinTipHover>();
                }
                hover.Tip = this;
                hover.Text = text;
            }

            internal void Hide()
            {
                _fn = null;
                _asked = null;
                if (_box != null)
                {
                    _box.gameObject.SetActive(false);
                }
            }

            internal void Tick(Transform root, bool quiet)
            {
                if (_box == null)
                {
                    _box = RavenBook.Rect("Tip", root);
                    _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);
                    _box.pivot = new Vector2(0f, 1f);
                    RavenBook.TipPlate(_box, 8f);
                    foreach (Image img in _box.GetComponentsInChildren<Image>(true))
                    {
                        img.raycastTarget = false;
                    }
                    _text = RavenBook.T(_box, "", 15f, BookArt.TipInk, RavenBook.F.Body, TextAlignmentOptions.TopLeft);
                    RavenBook.Stretch(_text.rectTransform, Vector2.zero, Vector2.one, new Vector2(14f, 12f), new Vector2(-14f, -12f));
                    _text.richText = true;
                    _text.raycastTarget = false;
                }
                // Forgetting _asked means the next hover calls its text function at once instead
                // of waiting for the timer.
                if (_fn == null || quiet)
                {
                    _asked = null;
                    if (_box.gameObject.activeSelf)
                    {
                        _box.gameObject.SetActive(false);
                    }
                    return;
                }
                // The text is fetched again when the hovered function changes or every 0.5 s of
                // unscaled time, so it keeps refreshing even when timeScale is 0. An exception
                // from the text function becomes null, which hides the box.
                if (_fn != _asked || Time.unscaledTime >= _askAt)
                {
                    _asked = _fn;
                    _askAt = Time.unscaledTime + 0.5f;
                    try
                    {
                        _said = Grammar.Fix(_fn());
                    }
                    catch
                    {
                        _said = null;
                    }
                }
                if (string.IsNullOrEmpty(_said))
                {
                    if (_box.gameObject.activeSelf)
                    {
                        _box.gameObject.SetActive(false);
                    }
                    return;
                }
                // Size is worked out only when the text changes. The preferred width is capped at
                // _width and padded by 28, matching the 14-unit side insets, and the height is
                // measured again at that wrap width, plus 24. For example, with _width 380 and
                // text whose preferred width is 500, the box is 408 wide and the text wraps at
                // 380.
                if (_text.text != _said)
                {
                    _text.text = _said;
                    Vector2 pref = _text.GetPreferredValues(_said, _width, 0f);
                    float bw = Mathf.Min(_width, pref.x) + 28f;
                    _box.sizeDelta = new Vector2(bw, _text.GetPreferredValues(_said, bw - 28f, 0f).y + 24f);
                }
                _box.gameObject.SetActive(true);
                // Moving the box to the last sibling draws it above the other children of the
                // root.
                _box.SetAsLastSibling();
                RectTransform rootRect = (RectTransform)root;
                Vector2 mouse;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, Input.mousePosition, null, out mouse);
                Vector2 half = rootRect.rect.size / 2f;
                Vector2 size = _box.sizeDelta;
                // With the top-left pivot, the box sits 18 right and 18 below the pointer and
                // flips when it would cross an edge: for half-width 960, pointer x 700 and box
                // width 408, 718 + 408 > 952, so x becomes 700 - 12 - 408 = 280.
                float x = mouse.x + 18f;
                float y = mouse.y - 18f;
                if (x + size.x > half.x - 8f)
                {
                    x = mouse.x - 12f - size.x;
                }
                if (y - size.y < -half.y + 8f)
                {
                    y = mouse.y + 12f + size.y;
                }
                _box.anchoredPosition = new Vector2(x, y);
            }
        }

        internal sealed class WinTipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal WinTip Tip;
            internal Func<string> Text;

            public void OnPointerEnter(PointerEventData e)
            {
                if (Tip != null)
                {
                    Tip.Fn = Text;
                }
            }

            public void OnPointerExit(PointerEventData e)
            {
                // Clears only when the tip still holds this element's function, so leaving one
                // element does not wipe a tip that another element has already taken.
                if (Tip != null && Tip.Fn == Text)
                {
                    Tip.Fn = null;
                }
            }

            /// <summary>
            /// An element disabled while under the pointer gets no exit event, so the tip is
            /// cleared here as well.
            /// </summary>
            private void OnDisable()
            {
                if (Tip != null && Tip.Fn == Text)
                {
                    Tip.Fn = null;
                }
            }
        }
    }

    /// <summary>Always tells Cairn's page from Hugin's, whatever loaded first.</summary>
    internal sealed class BookRaycaster : GraphicRaycaster
    {
        /// <summary>
        /// The EventSystem compares sortOrderPriority between raycasters before depth, so 30000
        /// puts this raycaster's hits ahead of raycasters with lower values.
        /// </summary>
        public override int sortOrderPriority
        {
            get
            {
                return 30000;
            }
        }

        /// <summary>
        /// Used for the same ordering when the sort orders are equal, and set just as high.
        /// </summary>
        public override int renderOrderPriority
        {
            get
            {
                return 30000;
            }
        }
    }
}
