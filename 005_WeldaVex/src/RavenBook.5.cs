/*
 * Part of a static UI class, holding helpers that build Unity UI layout (vertical groups, flexible
 * spacers, fixed-size elements, anchor stretching) along with shared colour, caption and lookup
 * tables and two small nested data holders. The file also holds several small components. One
 * forwards pointer enter, move, exit and disable to RavenBook's hover methods, and one tints its
 * Graphic on hover. Another passes horizontal drags to OutfitStage.Turn, and a raycaster ranks its
 * hits first. A Harmony postfix makes StoreGui.IsVisible report true while RavenBook.IsOpen holds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Children get width and height controlled and width force-expanded but not height, so
        /// each child fills the row width and keeps its preferred height.
        /// </summary>
        private static UnityEngine.UI.VerticalLayoutGroup VBox(UnityEngine.RectTransform r, float spacing,
            UnityEngine.TextAnchor align, int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            var v = r.gameObject.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            v.spacing = spacing; v.childAlignment = align; v.padding = new UnityEngine.RectOffset(left, right, top, bottom);
            v.childControlWidth = true; v.childControlHeight = true; v.childForceExpandWidth = true; v.childForceExpandHeight = false;
            return v;
        }
        private static void Spring(UnityEngine.Transform parent)
        {
            // The added LayoutElement takes flexible space along the parent's axis: flexibleWidth
            // under a HorizontalLayoutGroup, otherwise flexibleHeight. The spacer absorbs leftover
            // room and pushes the siblings apart.
            var l = Rect("Spring", parent).gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
            if (parent.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>() != null) l.flexibleWidth = 1f; else l.flexibleHeight = 1f;
        }
        private static void Fixed(GameObject g, float w, float h)
        {
            // An existing LayoutElement is reused. A negative size leaves that axis alone, so
            // Fixed(g, -1, 30) pins only the height to 30. Setting min and preferred together and
            // zeroing flexible keeps the layout group from shrinking or growing that axis.
            var l = g.GetComponent<LayoutElement>(); if (l == null) l = g.AddComponent<LayoutElement>();
            if (w >= 0) { l.minWidth = l.preferredWidth = w; l.flexibleWidth = 0; }
            if (h >= 0) { l.minHeight = l.preferredHeight = h; l.flexibleHeight = 0; }
        }
        private static void Stretch(RectTransform r, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            r.anchorMin = min; r.anchorMax = max; r.offsetMin = offMin; r.offsetMax = offMax;
        }
        /// <summary>
        /// Deactivates the GameObject behind _help.
        /// </summary>
        private static void Release() { _help.gameObject.SetActive(false); }

        private static readonly string[] TabNames = { "Ворони", "Дари", "Розвиток", "Образ", "Підгонка" };
        private static readonly Color Ink = BookArt.Ink, InkSoft = BookArt.InkSoft, Brown = BookArt.Brown,
            Caption = BookArt.Caption, GoldInk = BookArt.GoldInk, Good = BookArt.Good, Bad = BookArt.Bad,
            Gold = BookArt.Gold, Paper = BookArt.Paper, Muted = BookArt.Muted;
        private static readonly Color SealInk = C("#f6e6c8");
        private static readonly string[] ZoneInk = { "#8E1E1E", "#8E1E1E", "#9a6a20", "#5a7a3a", "#7a5a8a" };
        /// <summary>
        /// Blends 45% of the way from the book ink toward the grey.
        /// </summary>
        private static readonly Color InkGrey = Color.Lerp(BookArt.Ink, C("#8a8580"), 0.45f);
        private static readonly string[] ZoneBrush = { "brush-sat-hungry", "brush-sat-hungry", "brush-sat-warn", "brush-sat-ok", "brush-sat-ok" };
        private static readonly List<System.Action> Live = new List<System.Action>();
        internal static float SizePct = 90;

        private static readonly string[] TraitCaption = { "Характер", "Хист", "Примха" };
        private static readonly Color[] TraitInk = { C("#8a6420"), C("#2f5a2a"), C("#8E1E1E") }; // золото · зелень · кров
        /// <summary>
        /// The five edges bound four bands, which is as many as ZoneTrack has colours.
        /// </summary>
        private static readonly float[] ZoneEdges = { 0f, 15f, 40f, 90f, 100f };
        private static readonly string[] ZoneTrack = { "#8E1E1E", "#c08a3a", "#7a9a4a", "#7a5a8a" };
        private static readonly Color DotReady = C("#5a9a4a"), DotWait = C("#d8a83a"), DotWeak = C("#b8322a");
        private static int _releaseFrame = -1;
        private static int _boundFrame = -10;
        private static readonly Color MetLine = new Color(0.184f, 0.353f, 0.165f, 0.5f);
        private static readonly Color MissLine = new Color(0.557f, 0.118f, 0.118f, 0.5f);
        /// <summary>
        /// BossTrophies and BossShort are parallel, with seven entries each, and index i in one
        /// pairs with index i in the other.
        /// </summary>
        private static readonly string[] BossTrophies = { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };
        private static readonly string[] BossShort = { "Ей", "Пр", "Кс", "Мд", "Яг", "Кр", "Фд" };
        private static readonly int[] _nickKind = { -1, -1 };
        private static readonly int[] _nickPage = new int[2];
        private static readonly string[] NickGem = { "#8a9097", "#8a5ad0", "#d9a640", "#cf5330" };
        private static readonly string[] NickKindTitle = { "Прості", "За норовом", "Віхи", "Легендарні" };
        private static readonly string[] NickCaption = { "прості й буденні", "за норовом", "за справи разом", "за подвиги" };
        private static readonly Color NickDark = C("#2e2014"), NickRing = C("#a8843a"), NickLight = C("#f0dcae");
        private static readonly Color NickPaper = new Color(0.54f, 0.42f, 0.24f, 0.07f);
        private static int _step = 1;
        private static readonly List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>> _fitFields = new List<KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>>();
        internal static int TipIconCols = 8;
        internal static float TipIconCell = 40f;

        /// <summary>
        /// Plain data. HungRaw is nullable, so it can hold no value as well as true or false, and
        /// Distance starts at -1 rather than 0.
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
        /// Pairs a getter and a setter on Outfits.Fit with a step function taking an int, plus the
        /// Mul flag.
        /// </summary>
        private sealed class Axis
        {
            public string Name;
            public Func<Outfits.Fit, float> Get;
            public Action<Outfits.Fit, float> Set;
            public Func<int, float> Step;
            public bool Mul;
        }

        private enum F { Head, Body, Italic, Rune }
    }

    /// <summary>
    /// The EventSystem sorts raycast results by these priorities, so hits from this raycaster rank
    /// ahead of raycasters with lower values.
    /// </summary>
    internal sealed class BookRaycaster : GraphicRaycaster
    { public override int sortOrderPriority => 30000; public override int renderOrderPriority => 30000; }

    /// <summary>
    /// OnDisable also calls HoverOff, so hiding or disabling the control ends its hover as well.
    /// </summary>
    internal sealed class RavenBookHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerMoveHandler
    {
        /// <summary>
        /// Lit defaults to true and Star to false.
        /// </summary>
        internal sealed class Icon { public Sprite Sprite; public bool Star, Lit = true; }
        public System.Func<string> Text;
        public System.Func<List<Icon>> Icons;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { RavenBook.HoverOn(this, e.position); }
        public void OnPointerMove(UnityEngine.EventSystems.PointerEventData e)
        { RavenBook.HoverMove(this, e.position); }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        { RavenBook.HoverOff(this); }
        void OnDisable() { RavenBook.HoverOff(this); }
    }
    internal sealed class BookGlow : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// CrossFadeColor tints multiplicatively, so a rest colour of 0.92 dims the graphic
        /// slightly and hovering brings it to full white. Start and OnDisable snap to rest with
        /// zero duration, so a control that is re-enabled does not keep its hover brightness. Enter
        /// and exit fade over 0.08 seconds.
        /// </summary>
        static readonly Color Rest = new Color(0.92f, 0.92f, 0.92f, 1f);
        void Start()
        { var g = GetComponent<UnityEngine.UI.Graphic>(); if (g != null) g.CrossFadeColor(Rest, 0, true, true); }
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { var g = GetComponent<UnityEngine.UI.Graphic>(); if (g != null) g.CrossFadeColor(Color.white, 0.08f, true, true); }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        { var g = GetComponent<UnityEngine.UI.Graphic>(); if (g != null) g.CrossFadeColor(Rest, 0.08f, true, true); }
        void OnDisable()
        { var g = GetComponent<UnityEngine.UI.Graphic>(); if (g != null) g.CrossFadeColor(Rest, 0, true, true); }
    }
    internal sealed class RavenBookDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
    { public void OnDrag(UnityEngine.EventSystems.PointerEventData e) { OutfitStage.Turn(-e.delta.x * 0.5f); } }
    [HarmonyLib.HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    internal static class RavenBookAsWindowPatch
    {
        /// <summary>
        /// This only ever raises the result to true. While the book is closed, the original value
        /// passes through untouched.
        /// </summary>
        private static void Postfix(ref bool __result)
        { if (RavenBook.IsOpen) __result = true; }
    }
}
