/*
 * Holds the shared data shapes, colour tables and small per-frame UI behaviours that the book's
 * drawing code reads and fills. Plain classes such as BoardRow/BoardGroup/BoardPage and
 * SheetRow/SheetTab/Sheet carry content, and their tab pages and row lists are supplied as
 * delegates so they are built when called rather than stored. Many arrays are parallel, meaning
 * several arrays share an index and their counts must stay in step. A handful of MonoBehaviours
 * run on their own each frame: BoardEase animates the board open or closed, InviteKeys and
 * OmenKeys keep a seconds countdown current and close on Escape, and PickKeys closes on Escape.
 * NwDrag and NwDrop hand the dragged prefab name across through the shared _nwDragging field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Seven tab captions, written as source-language text and passed through Lang.Keys rather
        /// than used as literals.
        /// </summary>
        internal static readonly string[] TabNamesSrc
            = Lang.Keys("Ворони", "Дари", "Розвиток", "Образ", "Шлях Одіна", "Сага", "Підгонка");
        /// <summary>
        /// Per-key draw statistics kept in _draws: whole-number counters plus several
        /// millisecond-style doubles, including a running maximum.
        /// </summary>
        private sealed class Draws
        {
            public int Opened;
            public int Again;
            public int Objects;
            public double Ms, Max, Page, Layout, Frame;
        }
        /// <summary>
        /// Readiness snapshot for a multi-step check: the Step it has reached, a set of pass/fail
        /// flags, counts of what is held and met, and text for what is missing. HungRaw is nullable
        /// so it can stay unset, separate from HungLive; Distance starts at -1 rather than 0.
        /// </summary>
        private sealed class Rite
        {
            public Trust.Step Step;
            public bool Waking, Bar, Heads, Stones, Hung, All;
            public bool? HungRaw;
            public bool HungLive;
            public int Have, Met, Count;
            public string Missing, Off;
            public float Distance = -1f;
        }
        /// <summary>
        /// These ten colours copy the shared BookArt palette into this class so the drawing code
        /// here can refer to them by short names.
        /// </summary>
        internal static readonly Color Ink = BookArt.Ink;
        internal static readonly Color InkSoft = BookArt.InkSoft;
        internal static readonly Color Brown = BookArt.Brown;
        internal static readonly Color Caption = BookArt.Caption;
        internal static readonly Color GoldInk = BookArt.GoldInk;
        internal static readonly Color Good = BookArt.Good;
        internal static readonly Color Bad = BookArt.Bad;
        internal static readonly Color Gold = BookArt.Gold;
        internal static readonly Color Paper = BookArt.Paper;
        internal static readonly Color Muted = BookArt.Muted;
        internal static readonly Color SealInk = C("#f6e6c8");
        /// <summary>
        /// Five entries, the same count as ZoneEdges and ZoneBrush; the first two entries repeat
        /// BadHex.
        /// </summary>
        internal static readonly string[] ZoneInk = {
            BadHex, BadHex, "#9a6a20", "#5a7a3a", "#7a5a8a",
        };
        /// <summary>
        /// Brush sprite names lined up entry for entry with ZoneInk; the first two entries are the
        /// same, as in ZoneInk.
        /// </summary>
        internal static readonly string[] ZoneBrush = {
            "brush-sat-hungry", "brush-sat-hungry", "brush-sat-warn", "brush-sat-ok", "brush-sat-ok",
        };

        /// <summary>
        /// Callbacks collected while a page is built; NwLive is a second, separate list of the same
        /// kind.
        /// </summary>
        internal static readonly List<Action> Live = new List<Action>();

        internal static float SizePct = 90f;
        /// <summary>
        /// Draw statistics keyed by an int, one Draws record per key.
        /// </summary>
        private static readonly Dictionary<int, Draws> _draws = new Dictionary<int, Draws>();
        internal static int _drawnFrame = -10;
        /// <summary>
        /// Six tick callbacks; SideNames below holds one label per entry in the same order, so
        /// adding or removing a tick means editing both arrays together.
        /// </summary>
        internal static readonly Action[] SideTicks =
        {
            NestWindowTick, LetterTick, PostParcel.Guard, TreeWindowTick, BindResultTick, ChampionBarTick,
        };
        internal static readonly string[] SideNames =
            { "NestWindow", "Letter", "PostParcel", "TreeWindow", "BindResult", "ChampionBar" };
        /// <summary>
        /// Set of strings that have already been reported, so a duplicate Add returns false instead
        /// of reporting again.
        /// </summary>
        internal static readonly HashSet<string> _tallTold = new HashSet<string>();
        /// <summary>
        /// Three trait captions; TraitInk supplies one colour per caption at the same index.
        /// </summary>
        internal static readonly string[] TraitCaptionSrc = Lang.Keys("Характер", "Хист", "Примха");
        internal static readonly Color[] TraitInk = { C("#8a6420"), C("#2f5a2a"), C(BadHex) };
        internal static readonly Color BreedGold = C("#b8862a");
        internal static readonly Color TraitFill = C("#d6c29a");
        internal static readonly Color TraitCap = C("#8A7A62");
        internal static readonly string HabitHex = "#2a4f6a";
        internal static readonly string HabitRisingHex = "#2F5D9E";

        /// <summary>
        /// One adjustable property of an Outfits.Fit: Get reads it, Set writes it, Step turns an
        /// int into an increment, and Mul tells the caller whether to treat the change as
        /// multiplicative.
        /// </summary>
        private sealed class Axis
        {
            public string Name;
            public Func<Outfits.Fit, float> Get;
            public Action<Outfits.Fit, float> Set;
            public Func<int, float> Step;
            public bool Mul;
        }
        /// <summary>
        /// One row on a board. All text fields start as empty strings rather than null, and Dot
        /// starts at -1 rather than 0.
        /// </summary>
        internal sealed class BoardRow
        {
            public string Tip;
            public string TipHead;
            public int Ink;
            public bool Arrow;
            public Action Click;
            public string Label = "";
            public string Text = "";
            public string Sub = "";
            public string Far = "";
            public string Link = "";
            public int Dot = -1;
        }
        /// <summary>
        /// A titled group of rows. Diamond and Level (default -1) change how the header is
        /// presented, and Rows starts out as an empty list so callers can add to it straight away.
        /// </summary>
        internal sealed class BoardGroup
        {
            public bool Diamond;
            public string Head = "";
            public string Text = "";
            public int Level = -1;
            public List<BoardRow> Rows = new List<BoardRow>();
        }
        internal sealed class BoardNote
        {
            public string Title = "";
            public List<BoardGroup> Groups = new List<BoardGroup>();
        }
        /// <summary>
        /// One person on a board page. Food, Rest and Mood are ints, JobBad and Far are flags, and
        /// YouRank starts at 2, the middle index of the five BYou colours.
        /// </summary>
        internal sealed class BoardPerson
        {
            public string Tip;
            public string TipHead;
            public int Food;
            public int Rest;
            public int Mood;
            public bool JobBad;
            public bool Far;
            public Action Click;
            public string Name = "";
            public string Job = "";
            public string You = "";
            public int YouRank = 2;
        }
        /// <summary>
        /// People is left null unless a page has people to show, while Groups always starts as an
        /// empty list.
        /// </summary>
        internal sealed class BoardPage
        {
            public List<BoardPerson> People;
            public List<BoardGroup> Groups = new List<BoardGroup>();
        }
        /// <summary>
        /// Page is a delegate, so a tab's content is built each time it is asked for rather than
        /// held.
        /// </summary>
        internal sealed class BoardTab
        {
            public Func<BoardPage> Page;
            public string Title = "";
        }
        /// <summary>
        /// Top-level description of a board. CountNow and Stay are delegates, so the count text and
        /// the keep-open test are read when needed, and each optional button action is null when
        /// that button is not offered.
        /// </summary>
        internal sealed class Board
        {
            public string MoodTip;
            public Func<string> CountNow;
            public int MoodTone;
            public int Open;
            public Func<bool> Stay;
            public int Dining;
            public Action Choose;
            public Action Remove;
            public Action ShowTable;
            public Action Edges;
            public Action Rename;
            public string Title = "";
            public string Mood = "";
            public List<BoardNote> Notes = new List<BoardNote>();
            public List<BoardTab> Tabs = new List<BoardTab>();
        }
        /// <summary>
        /// Drives the board's open/close animation on unscaled time, so it keeps running while the
        /// game clock is slowed or stopped. It eases the height of _boardH, the scale of
        /// _sheetScroll and, when asked, the alpha of _boardFade, then switches itself off.
        /// </summary>
        internal sealed class BoardEase : MonoBehaviour
        {
            private float _from, _to, _s0, _s1, _at;
            private bool _fade;
            /// <summary>
            /// Records the start and end values and the start time, turns on _boardMask so content
            /// is clipped while the size changes, and then runs Update once so the starting values
            /// are applied at once instead of one frame later. _boardMask is used without a null
            /// check here.
            /// </summary>
            internal void Go(float from, float to, float s0, float s1, bool fade)
            {
                _from = from; _to = to; _s0 = s0; _s1 = s1; _fade = fade;
                _at = Time.unscaledTime;
                _boardMask.enabled = true;
                enabled = true;
                Update();
            }
            private void Update()
            {
                // If the board has been torn down mid-animation, the component turns itself off
                // instead of writing to destroyed objects.
                if (_boardH == null || _sheetScroll == null) { enabled = false; return; }
                // raw is how far through BoardEaseFor we are, clamped to 0..1.
                float raw = Mathf.Clamp01((Time.unscaledTime - _at) / BoardEaseFor);
                // Smoothstep easing, t = raw²(3 − 2·raw), starts and ends slowly: raw 0.25 gives
                // 0.0625·2.5 = 0.15625, raw 0.5 gives 0.5, and raw 1 gives 1.
                float t = raw * raw * (3f - 2f * raw);
                _boardH.preferredHeight = Mathf.Lerp(_from, _to, t);
                _sheetScroll.localScale = Vector3.one * Mathf.Lerp(_s0, _s1, t);
                if (_fade && _boardFade != null) _boardFade.alpha = t;
                // Changing preferredHeight does not reflow on its own, so the layout is flagged
                // for a rebuild on every step.
                LayoutRebuilder.MarkLayoutForRebuild(_sheetScroll);
                // Nothing more to do until the animation reaches its end.
                if (raw < 1f) return;
                // At the end the clip mask goes off again and alpha is forced to exactly 1, even
                // when no fade was requested, so a half-faded board is never left behind.
                if (_boardMask != null) _boardMask.enabled = false;
                if (_boardFade != null) _boardFade.alpha = 1f;
                enabled = false;
            }
        }
        /// <summary>
        /// Swaps a button's background sprite and text colour for three pointer states: normal,
        /// hovered and pressed.
        /// </summary>
        internal sealed class BoardActLook : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            internal Image Bg;
            internal TMP_Text Word;
            internal bool Main;
            internal Color Normal;
            private bool _over;
            private bool _down;
            private void Show()
            {
                // Pressed outranks hovered: state 2 while the button is held, 1 while the pointer
                // is over it, 0 otherwise.
                int state = _down ? 2 : _over ? 1 : 0;
                Bg.sprite = BookArt.BoardAct(state, Main);
                // When pressed, the text colour depends on Main. When hovered, both kinds share
                // one colour. Otherwise the text goes back to the Normal colour set by the caller.
                Word.color = state == 2 ? (Main ? C("#e0b860") : C("#c9a876"))
                    : state == 1 ? C("#ffd98a") : Normal;
            }
            public void OnPointerEnter(PointerEventData e)
            {
                _over = true;
                Show();
            }
            public void OnPointerExit(PointerEventData e)
            {
                // Leaving the button also clears the pressed flag, so dragging off while the
                // button is held shows the normal look, not the pressed one.
                _over = false;
                _down = false;
                Show();
            }
            public void OnPointerDown(PointerEventData e)
            {
                _down = true;
                Show();
            }
            public void OnPointerUp(PointerEventData e)
            {
                _down = false;
                Show();
            }
        }
        /// <summary>
        /// Five boundaries marking out four bands: 0–15, 15–40, 40–90 and 90–100. ZoneTrack has one
        /// colour per band.
        /// </summary>
        private static readonly float[] ZoneEdges = { 0f, 15f, 40f, 90f, 100f };
        internal static readonly string[] ZoneTrack = { BadHex, "#c08a3a", "#7a9a4a", "#7a5a8a" };

        private static float _cardCap = 140f;
        /// <summary>
        /// Maps a string key to a pair of floats.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, float>> RingBest
            = new Dictionary<string, KeyValuePair<float, float>>();

        internal static readonly Color DotReady = C("#5a9a4a");
        internal static readonly Color DotWait = C("#d8a83a");
        internal static readonly Color DotWeak = C("#b8322a");

        private static int _releaseFrame = -1;
        internal static int _boundFrame = -10;
        internal static readonly Color MetLine = new Color(0.184f, 0.353f, 0.165f, 0.5f);
        internal static readonly Color MissLine = new Color(0.557f, 0.118f, 0.118f, 0.5f);
        internal static readonly string[] BossTrophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader",
        };
        internal static readonly string[] BossShortSrc
            = Lang.Keys("Ей", "Пр", "Кс", "Мд", "Яг", "Кр", "Фд");

        /// <summary>
        /// Two slots, both starting at -1 rather than 0; _nickPage holds the matching two page
        /// numbers, starting at 0.
        /// </summary>
        internal static readonly int[] _nickKind = { -1, -1 };
        internal static readonly int[] _nickPage = new int[2];
        /// <summary>
        /// Four gem colours; NickKindTitleSrc and NickCaptionSrc also have four entries each.
        /// </summary>
        internal static readonly string[] NickGem = { "#8a9097", "#8a5ad0", "#d9a640", "#cf5330" };
        internal static readonly string[] NickKindTitleSrc
            = Lang.Keys("Прості", "За норовом", "Віхи", "Легендарні");
        internal static readonly string[] NickCaptionSrc
            = Lang.Keys("прості й буденні", "за норовом", "за справи разом", "за подвиги");

        internal static readonly Color NickDark = C("#2e2014");
        internal static readonly Color NickRing = C("#a8843a");
        internal static readonly Color NickLight = C("#f0dcae");
        internal static readonly Color NickPaper = new Color(0.54f, 0.42f, 0.29f, 0.07f);
        private static int _step = 1;
        /// <summary>
        /// The RectTransforms that make up one card, plus its Width.
        /// </summary>
        private sealed class Card
        {
            public RectTransform Layer, Frame, Paper, Foot, FootWords;
            public float Width;
        }
        /// <summary>
        /// Pairs each numeric input field with the getter used to read its value from an
        /// Outfits.Fit.
        /// </summary>
        private static readonly List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>>
            _fitFields = new List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>>();

        internal static int TipIconCols = 8;
        internal static float TipIconCell = 40f;
        /// <summary>
        /// 45% of the way from the book's ink colour towards a fixed grey.
        /// </summary>
        internal static readonly Color InkGrey = Color.Lerp(BookArt.Ink, C("#8a8580"), 0.45f);
        /// <summary>
        /// Three knot sprite names; the tree tables below (TreeLight, TreeSheet, TreeStoneArt,
        /// TreeStoneRune, TreeStoneInk) also each hold three entries.
        /// </summary>
        internal static readonly string[] KnotArt = { "tree_knot_icy", "tree_knot_green", "tree_knot_charred" };
        /// <summary>
        /// A jagged table: the first inner array has two entries, the second three and the third
        /// four, so inner array i holds i + 2 entries.
        /// </summary>
        internal static readonly Vector3[][] HeapAt =
        {
            new[] { new Vector3(-0.11f, -0.05f, -12f), new Vector3(0.12f, 0.05f, AlertCorner) },
            new[] { new Vector3(-0.12f, -0.09f, -10f), new Vector3(0.13f, -0.09f, GiftGap), new Vector3(0f, 0.11f, -4f) },
            new[] { new Vector3(-0.11f, 0.1f, -8f), new Vector3(0.12f, 0.1f, 9f), new Vector3(-0.11f, -0.12f, 6f), new Vector3(0.12f, -0.12f, -10f) },
        };

        internal static readonly Color BPaper = C("#efe2c0");
        internal static readonly Color BTitle = C("#8a3416");
        internal static readonly Color BLabel = C("#6b5636");
        internal static readonly Color BSub = C("#7a3a1c");
        internal static readonly Color BTabOn = C("#5a230f");
        internal static readonly Color BTabOff = C("#5a3e26");
        internal static readonly Color BTabOnInk = C("#f0d590");
        internal static readonly Color BTabOffInk = C("#e2cfa6");
        internal static readonly Color BRule = C("#4b1c0d");
        internal static readonly Color BDotGood = C("#8fbf5a");
        internal static readonly Color BDotWarn = C("#e0b04a");
        internal static readonly Color BDotBad = C("#e0603e");
        internal static readonly Color BDotGrey = C("#a89c86");
        internal static readonly Color BFar = C("#7a6a52");
        internal static readonly Color BGold = C("#d9b877");
        internal static readonly Color BName = C("#f0d590");
        /// <summary>
        /// Five colours; BoardPerson.YouRank defaults to 2, and index 2 here is the same hex as
        /// BLabel.
        /// </summary>
        internal static readonly Color[] BYou =
            { C("#9a2216"), C("#8a3416"), C("#6b5636"), C("#7f4e04"), C("#4f6a2a") };
        /// <summary>
        /// A warm highlight at 38% opacity, laid over a row rather than replacing its colour.
        /// </summary>
        internal static readonly Color BRowLit = new Color(1f, 0.745f, 0.31f, 0.38f);

        internal static readonly Color PInk = C("#2a1c10");
        internal static readonly Color PSoft = C("#6b5636");
        internal static readonly Color PLabel = C("#a07f45");
        internal static readonly Color PRule = C("#bba67e");
        internal static readonly Color PEdge = C("#ac9672");
        internal static readonly Color PDark = C("#2a1c10");
        internal static readonly Color PGoldLine = C("#9f7f45");
        internal static readonly Color PCream = C("#f5e8c8");
        internal static readonly Color FootInk = C("#ecd9b0");
        internal static readonly Color FootSoft = C("#b49a6a");
        internal static readonly Color PlaqueInk = C("#e3c27c");
        /// <summary>
        /// Five paper-side colours, the same count as ZoneInk and ZoneEdges.
        /// </summary>
        internal static readonly string[] ZonePaperHex = { BadHex, "#9a4a16", "#7a5c08", "#2f5a2a", "#6A3F9E" };
        internal static readonly Color PHover = C("#a87d2c");

        internal static float ChampionBarReach = 45f;
        /// <summary>
        /// Both start at -1 rather than 0.
        /// </summary>
        internal static int _cbHpWas = -1;
        internal static int _cbMaxWas = -1;
        internal static readonly Color LostDot = C("#A3261A");
        internal static readonly Color FootRule = C("#7a5518");
        internal static int KinShown = 40;

        /// <summary>
        /// Keeps an invite countdown up to date and closes it. Whenever JointPlay.Invited reports
        /// no pending invite, the panel is hidden and the rest of the frame's work is skipped.
        /// </summary>
        internal sealed class InviteKeys : MonoBehaviour
        {
            private int _shownSec = -1;
            private void Update()
            {
                string who;
                bool mine;
                float left;
                if (!JointPlay.Invited(out who, out mine, out left))
                {
                    HideInvite();
                    return;
                }
                // Rounds the remaining time up, so 4.2 s left shows as 5 and the label changes
                // only when the value crosses a whole second.
                int sec = Mathf.CeilToInt(left);
                // The label text is rebuilt only when the shown second changes, not on every
                // frame. Because _shownSec starts at -1, the first pass with a countdown above -1
                // always writes it.
                if (_inviteTime != null && sec != _shownSec)
                {
                    _shownSec = sec;
                    _inviteTime.text = Lang.F("ще {0} с · Esc — відхилити", sec);
                }
                // Escape declines the invite by passing "no" to JointPlay.Decline.
                if (RavenKeys.Down(KeyCode.Escape))
                    JointPlay.Decline("no");
            }
        }

        /// <summary>
        /// One received letter; Munin is a flag carried along with it.
        /// </summary>
        private sealed class Got { public string From, Text, Line; public bool Munin; }
        /// <summary>
        /// First in, first out: letters are taken in the order they were queued.
        /// </summary>
        private static readonly Queue<Got> Letters = new Queue<Got>();
        internal static float LetterAutoOpen = 15f;
        internal static readonly Color LetterBack = new Color(0.78f, 0.66f, 0.5f, 1f);

        internal static string _nwStamp = "";
        internal static int _nwFeed = -1;
        internal static readonly Color NwInk = C("#ecd9b0");
        internal static readonly Color NwSoft = C("#b49a6a");
        internal static readonly Color NwMark = C("#a08660");
        internal static readonly Color NwDark = C("#1b130c");
        internal static readonly Color[] NwGroup = { C("#d9574c"), C("#c9a77c"), C("#7fb27a"), C("#e2b54e") };
        internal static readonly List<Action> NwLive = new List<Action>();
        /// <summary>
        /// Four arc start values paired with ArcCw at the same index; NwGroup also holds four
        /// colours.
        /// </summary>
        internal static readonly float[] ArcFrom = { AlertCorner, 170f, 190f, 350f };
        internal static readonly bool[] ArcCw = { true, false, true, false };
        private sealed class Offer
        {
            public string Prefab;
            public int Count;
        }
        /// <summary>
        /// Three offer slots, all starting empty (null).
        /// </summary>
        private static readonly Offer[] _nwOffer = new Offer[3];
        internal static readonly RavenBook.WinTip NestTip = new RavenBook.WinTip(380f);

        /// <summary>
        /// Drag source for an item. It records the prefab being dragged in the shared _nwDragging
        /// field and shows a floating ghost image that follows the pointer.
        /// </summary>
        internal sealed class NwDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            internal string Prefab;
            internal Sprite Icon;
            public void OnBeginDrag(PointerEventData e)
            {
                // This is set before the root and icon checks, so a drop can still be handled when
                // no ghost can be drawn.
                _nwDragging = Prefab;
                if (_nwRoot == null || Icon == null) return;
                // Only one ghost may exist at a time, so any earlier ghost is destroyed first.
                if (_nwGhost != null) Destroy(_nwGhost.gameObject);
                _nwGhost = Rect("Ghost", _nwRoot.transform);
                _nwGhost.sizeDelta = new Vector2(52f, 52f);
                var img = _nwGhost.gameObject.AddComponent<Image>();
                img.sprite = Icon;
                img.preserveAspect = true;
                // The ghost must not catch raycasts; if it did, it would sit under the pointer and
                // the drop target beneath it would never get OnDrop.
                img.raycastTarget = false;
                img.color = new Color(1f, 1f, 1f, 0.85f);
                // Places the ghost at the pointer straight away instead of waiting for the first
                // drag event.
                OnDrag(e);
            }
            public void OnDrag(PointerEventData e)
            {
                if (_nwGhost == null) return;
                Vector2 local;
                // A null camera is how Unity handles a screen-space-overlay canvas. The result is
                // measured from _nwRoot's pivot.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)_nwRoot.transform, e.position, null, out local);
                // Anchors go to the centre of the parent, so anchoredPosition is read as an offset
                // of the same kind as local.
                _nwGhost.anchorMin = _nwGhost.anchorMax = new Vector2(0.5f, 0.5f);
                _nwGhost.anchoredPosition = local;
            }
            public void OnEndDrag(PointerEventData e)
            {
                // Unity delivers OnDrop to the target before OnEndDrag to the source, so NwDrop
                // has already read _nwDragging by the time it is cleared here.
                if (_nwGhost != null) Destroy(_nwGhost.gameObject);
                _nwGhost = null;
                _nwDragging = null;
            }
        }
        /// <summary>
        /// Drop target for one offer slot; Index is passed to AddOffer along with the dragged
        /// prefab.
        /// </summary>
        internal sealed class NwDrop : MonoBehaviour, IDropHandler
        {
            internal int Index;
            public void OnDrop(PointerEventData e)
            {
                Player player = Player.m_localPlayer;
                // Nothing happens without a local player, or when no drag is in progress.
                if (player == null || string.IsNullOrEmpty(_nwDragging)) return;
                // Holding either Shift key asks for int.MaxValue, meaning as many as possible;
                // otherwise the count is 1.
                bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // AddOffer returns a message to show, or null when there is nothing to say.
                string said = AddOffer(player, _nwDragging, all ? int.MaxValue : 1, Index);
                if (said != null) Tell(said);
                _nwDragging = null;
                // The drag name is cleared and the nest window redrawn whether or not there was a
                // message.
                NestWindowDraw();
            }
        }
        /// <summary>
        /// Keeps the omen countdown up to date. Unlike InviteKeys it measures against Time.time,
        /// the scaled game clock, and hides the omen once there is no player, the player has died,
        /// or the time has run out.
        /// </summary>
        internal sealed class OmenKeys : MonoBehaviour
        {
            private int _shownSec = -1;
            private void Update()
            {
                Player player = Player.m_localPlayer;
                float left = _omenUntil - Time.time;
                if (player == null || player.IsDead() || left <= 0f)
                {
                    HideOmen();
                    return;
                }
                // Rounded up as in InviteKeys, so 0.3 s left still shows as 1.
                int sec = Mathf.CeilToInt(left);
                if (_omenTime != null && sec != _shownSec)
                {
                    _shownSec = sec;
                    _omenTime.text = Lang.F("ще {0} с · Esc — хай буде", sec);
                }
                // Escape only hides the omen; nothing else is called.
                if (RavenKeys.Down(KeyCode.Escape))
                    HideOmen();
            }
        }

        internal static int _mKind = 0;
        internal static int _mRaven = -1;
        internal static string _mText = "";
        internal static int _mListVer = -1;

        internal static readonly Color MedalFace = C("#E6D5AE");
        internal static readonly Color MedalRim = C("#A07A2C");
        internal static readonly Color MedalBright = C("#C9A24A");
        internal static readonly Color MedalBad = C(LostHex);
        internal static readonly Color RailInk = C("#8A6A2E");
        internal static readonly Color RailDot = C("#A08868");
        private static int _lightFor = -1;
        private sealed class Medal
        {
            public RectTransform Disc;
            public Image Ring;
            public TMP_Text Num;
            public CanvasGroup Fade;
        }
        /// <summary>
        /// Closes the pick view on Escape, or at once when there is no local player.
        /// </summary>
        internal sealed class PickKeys : MonoBehaviour
        {
            private void Update()
            {
                if (Player.m_localPlayer == null || RavenKeys.Down(KeyCode.Escape))
                    HidePick();
            }
        }
        internal static readonly Color SealHugin = C("#2f4f8a");
        internal static readonly Color SealMunin = C(BadHex);
        internal static readonly Color SealGold = C("#c9962e");
        private static readonly List<string> _freshRunes = new List<string>();
        private static int _runesDrawnFor = -1;

        /// <summary>
        /// The Tight* arrays each hold five entries and share one index, so they must stay the same
        /// length.
        /// </summary>
        internal static readonly float[] TightRuneH = { EndAt, EndAt, 54f, 52f, 50f };
        internal static readonly float[] TightRuneGap = { 4f, 0f, 0f, 0f, 0f };
        internal static readonly int[] TightHeadPad = { 4, 0, 0, 0, 0 };
        internal static readonly float[] TightColGap = { 4f, 2f, 2f, 2f, 2f };
        /// <summary>
        /// More columns come with narrower cells, keeping the row width roughly the same: 5 × 94 =
        /// 470, 6 × 78 = 468, 7 × 66 = 462, 8 × 57 = 456.
        /// </summary>
        internal static readonly int[] TightGoldCols = { 5, 5, 6, 7, 8 };
        internal static readonly float[] TightGoldW = { 94f, 94f, 78f, 66f, 57f };
        internal static readonly float[] TightGoldH = { 80f, 80f, BoardHeadH, 66f, RTop };
        internal static readonly float[] TightGoldStone = { 48f, 48f, 44f, 40f, 36f };
        internal static readonly float[] TightBindH = { 100f, 80f, BoardHeadH, CardMin, RTop };

        /// <summary>
        /// Four stone sprite names; StoneGlow and StoneGem give one colour and one offset for each
        /// stone at the same index.
        /// </summary>
        private static readonly string[] StoneNames =
            { "rune_freya", "rune_baldr", "rune_heimdall", "rune_gold" };
        private static readonly Color[] StoneGlow =
        {
            C("#ffb3c4"), C("#ffe7a8"), C("#a8ecff"), C("#ffd76a"),
        };
        private static readonly Vector2[] StoneGem =
        {
            new Vector2(0.03f, 0.01f), new Vector2(0.02f, 0f), new Vector2(0f, 0.03f), new Vector2(0.07f, 0.03f),
        };
        /// <summary>
        /// Materials cached by an int key, so each is built once and then reused.
        /// </summary>
        private static readonly Dictionary<int, Material> _glowMats = new Dictionary<int, Material>();

        internal static string _sagaChapter = "";
        /// <summary>
        /// Maps one string to another; a key that is added twice replaces the earlier value.
        /// </summary>
        internal static readonly Dictionary<string, string> _sagaEntry = new Dictionary<string, string>();

        /// <summary>
        /// A small chip or mark on a sheet. Tone selects a colour level and Hot is a flag; Click
        /// and Tip are null when the chip has no action or tooltip.
        /// </summary>
        internal sealed class SheetMark
        {
            public string Tip;
            public string TipHead;
            public int Tone;
            public Action Click;
            public bool Hot;
            public string Text = "";
            public string Label = "";
        }
        /// <summary>
        /// One sheet row. Kind decides which of the other fields are used, and the static factories
        /// below fill in only the fields each kind needs.
        /// </summary>
        internal sealed class SheetRow
        {
            public SheetKind Kind;
            public string Tip;
            public string TipHead;
            public string More;
            public int Tone;
            public float Share;
            public List<SheetMark> Marks;
            public Action Click;
            public string Text = "";
            public string Right = "";
            public string Far = "";

            internal static SheetRow Label(string t)
            {
                return new SheetRow { Kind = SheetKind.Label, Text = t };
            }
            internal static SheetRow Plain(string t)
            {
                return new SheetRow { Kind = SheetKind.Text, Text = t };
            }
            internal static SheetRow Attitude(string word, int rank, float share, string tipHead, string tip)
            {
                return new SheetRow { Kind = SheetKind.Attitude, Text = word, Tone = rank, Share = share, TipHead = tipHead, Tip = tip };
            }
            /// <summary>
            /// up chooses between the Plus and Minus kinds; far goes into Far.
            /// </summary>
            internal static SheetRow Line(string t, bool up, string far)
            {
                return new SheetRow { Kind = up ? SheetKind.Plus : SheetKind.Minus, Text = t, Far = far };
            }
            internal static SheetRow Mind(string t)
            {
                return new SheetRow { Kind = SheetKind.Mind, Text = t };
            }
            internal static SheetRow Chips(List<SheetMark> l)
            {
                return new SheetRow { Kind = SheetKind.Chips, Marks = l };
            }
            /// <summary>
            /// By default a pair has tone 0, no tooltip, no click and an empty Far.
            /// </summary>
            internal static SheetRow Pair(string label, string value, int tone = 0, string tip = null, Action click = null, string far = "")
            {
                return new SheetRow { Kind = SheetKind.Pair, Text = label, Right = value, Tone = tone, Tip = tip, Click = click, Far = far };
            }
            /// <summary>
            /// The fold caption goes in Text, the text shown when open goes in Right, and the
            /// hidden extra goes in More.
            /// </summary>
            internal static SheetRow Fold(string t, string open, string more)
            {
                return new SheetRow { Kind = SheetKind.Fold, Text = t, Right = open, More = more };
            }
        }
        /// <summary>
        /// Rows is a delegate, so a tab's rows are built each time it is asked for.
        /// </summary>
        internal sealed class SheetTab
        {
            public Func<List<SheetRow>> Rows;
            public int Tone;
            public string Title = "";
        }
        /// <summary>
        /// A whole sheet: header text, Marks and Cards chips, rows shown above the tabs, and the
        /// tabs themselves. Every list starts empty rather than null.
        /// </summary>
        internal sealed class Sheet
        {
            public Action Back;
            public Func<bool> Stay;
            public int Open;
            public string Title = "";
            public string Who = "";
            public string Now = "";
            public string BackWord = "";
            public List<SheetMark> Marks = new List<SheetMark>();
            public List<SheetMark> Cards = new List<SheetMark>();
            public List<SheetRow> Above = new List<SheetRow>();
            public List<SheetTab> Tabs = new List<SheetTab>();
        }
        internal sealed partial class SheetTipLater : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal string Head;
            internal string Text;
            internal RectTransform Row;
            internal Image Lit;
            internal Color LitOn;
            internal Color LitOff;
        }

        internal static readonly Color SLabel = C("#7a6446");
        internal static readonly Color SGood = C("#3f5a1f");
        internal static readonly Color SBad = C("#8a2216");
        internal static readonly Color SWarn = C("#8a5a10");
        internal static readonly Color SDotGood = C("#8fbf5a");
        internal static readonly Color SDotWarn = C("#e0b04a");
        internal static readonly Color SDotBad = C("#e0603e");
        internal static readonly Color SPaperDotGood = C("#7f9f4a");
        internal static readonly Color SPaperDotWarn = C("#c9a040");
        internal static readonly Color SPaperDotBad = C("#d05a3c");

        internal static readonly Color SRust = C("#8a3416");
        internal static readonly Color SSaid = C("#7a3418");
        internal static readonly Color SName = C("#3a2410");
        internal static readonly Color SNowWord = C("#c9a464");
        internal static readonly Color SPill = C("#2e0f06");

        /// <summary>
        /// Two translucent fills: the lit card is warmer and at 75% opacity, the plain card at 32%.
        /// </summary>
        internal static readonly Color SCardLit = new Color(0.98f, 0.82f, 0.5f, 0.75f);
        internal static readonly Color SCard = new Color(1f, 0.98f, 0.92f, 0.32f);

        internal static readonly Color STabOn = C("#7a2a12");
        internal static readonly Color STabOff = C("#4f3720");
        internal static readonly Color STabOnInk = C("#f2dca8");
        internal static readonly Color STabOffInk = C("#d9c08e");
        internal static readonly Color STabRule = C("#5a1f0e");

        internal static readonly Color STipFill = C("#f4e3bb");

        /// <summary>
        /// Five word colours; SheetRow.Attitude stores its rank in Tone alongside them.
        /// </summary>
        internal static readonly Color[] SAttitudeWord =
        {
            C("#9a2216"), C("#a8492a"), C("#6b5636"), C("#5f7a2c"), C("#3f5a1f"),
        };
        private static readonly HashSet<string> _noWhy = new HashSet<string>();
        internal static readonly Color TipFill = new Color(0.085f, 0.066f, 0.045f, 0.96f);
        internal static readonly Color TipTitle = new Color(0.91f, 0.78f, 0.5f);

        internal static readonly Color TCutHugin = C("#a9c7e8");
        internal static readonly Color TCutMunin = C("#e8b86a");
        internal static readonly Color TAsideHugin = C("#2f4a68");
        internal static readonly Color TAsideMunin = C("#6a4510");
        /// <summary>
        /// Notes as text paired with a flag, kept in the order they were added.
        /// </summary>
        private static readonly List<KeyValuePair<string, bool>> TalkNotes = new List<KeyValuePair<string, bool>>();

        internal static readonly Color TUp = C("#4f6a2a");
        internal static readonly Color TDown = C("#9a2216");
        internal static readonly Color TBlock = C("#4b1c0d");
        internal static readonly Color TBlockInk = C("#f6e9cc");
        internal static readonly Color TPaper = C("#efe3c4");
        internal static readonly Color TStoryInk = C("#7f4e04");
        internal static readonly Color TStoryFill = C("#f6e1ad");
        internal static readonly Color TStoryEdge = C("#b8893e");
        internal static readonly Color TSeal = C("#9a2216");
        internal static readonly Color TScrap = C("#f4e8cb");
        internal static readonly Color TTime = C("#8a3416");
        internal static readonly Color THave = C("#4f6a2a");
        internal static readonly Color TMind = C("#8a3416");

        internal static readonly Dictionary<int, Image> _talkFills = new Dictionary<int, Image>();
        internal static readonly HashSet<string> _topMissing = new HashSet<string>();
        internal static readonly Color RInk = C("#3a2414");
        /// <summary>
        /// RLine and RTick are RInk's colour (#3a2414 gives 58/255, 36/255 and 20/255) at 18% and
        /// 50% opacity.
        /// </summary>
        internal static readonly Color RLine = new Color(0.22745098f, 0.14117648f, 0.078431375f, 0.18f);
        internal static readonly Color RNow = C("#5a4a38");
        internal static readonly Color RYou = C("#8a3a1e");
        internal static readonly Color RTick = new Color(0.22745098f, 0.14117648f, 0.078431375f, 0.5f);
        internal static readonly Color RWord = C("#6b5436");
        internal static readonly Color RWordCut = C("#9a8666");
        internal static readonly Color RCard = C("#f4e9cc");

        private static string _twStamp = "";
        private static string _twSaid = "";
        private static readonly List<string> _twMix = new List<string>();
        internal static readonly Color[] TreeLight = { C("#a8d8f0"), C("#a8d878"), C("#f0a060") };
        internal static readonly Color[] TreeSheet = { C("#0d1620"), C("#0f1a10"), C("#1b1009") };
        internal static readonly string[] TreeStoneArt = { "tree_btn_icy", "tree_btn_green", "tree_btn_charred" };
        /// <summary>
        /// Three rune characters, one for each tree stone sprite at the same index.
        /// </summary>
        internal static readonly string[] TreeStoneRune = { "ᛁ", "ᛒ", "ᚲ" };
        internal static readonly Color[] TreeStoneInk = { C("#eef6ff"), C("#eef2d8"), C("#f0c890") };
        /// <summary>
        /// Three god colours, each paired with the GodSocket sprite at the same index.
        /// </summary>
        internal static readonly Color[] GodInk = { C("#e7a0d8"), C("#e8c07a"), C("#8cc0f0") };
        internal static readonly string[] GodSocket = { "tree_socket_f", "tree_socket_b", "tree_socket_h" };

        internal static readonly Color SignInk = C("#8a4a1a");

        internal static readonly RavenBook.WinTip TreeTip = new RavenBook.WinTip(420f);
        /// <summary>
        /// Maps an effect key to a short description given as source-language text to Lang.K. Only
        /// "chain" has a {0} placeholder, so only that entry expects a formatted argument.
        /// </summary>
        private static readonly Dictionary<string, string> ShortWhat = new Dictionary<string, string>
        {
            { "flash",   Lang.K("спалах вогню обпікає ворогів довкола") },
            { "frost",   Lang.K("морозна хвиля сковує ворогів") },
            { "chain",   Lang.K("блискавка б'є {0} найближчих ворогів") },
            { "heal",    Lang.K("тебе лікує") },
            { "poison",  Lang.K("хмара отрути труїть ворогів") },
            { "vanish",  Lang.K("вороги (крім босів) тебе гублять") },
            { "leech",   Lang.K("твої удари лікують тебе") },
            { "shield",  Lang.K("тебе закриває щит") },
            { "gust",    Lang.K("вихор відкидає ворогів") },
        };
        /// <summary>
        /// Maps a modifier key to a short phrase, again given as source-language text to Lang.K.
        /// </summary>
        private static readonly Dictionary<string, string> ShortHow = new Dictionary<string, string>
        {
            { "radius",   Lang.K("ширше") },
            { "duration", Lang.K("довше") },
            { "double",   Lang.K("часом двічі") },
            { "allyheal", Lang.K("і лікує друзів") },
            { "recharge", Lang.K("швидше заряджається") },
            { "night",    Lang.K("уночі сильніше") },
            { "blood",    Lang.K("за кров — удвічі сильніше") },
            { "power",    Lang.K("сильніше") },
        };
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        private static int _wordsEdit = -1;
    }
}
