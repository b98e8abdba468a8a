/*
 * Provides the behaviour behind the raven book's panel. Small scope objects tie a list entry, a
 * side flag and an ability or rune to the gold prompt, investing and rune put-on or take-off. The
 * investing and rune actions close the popup, report any message and redraw the current tab
 * through RavenBook.Show. Pointer components animate hover, press and pulse effects on unscaled
 * time and reset in OnDisable, so a hidden widget comes back at rest. Harmony patches make
 * StoreGui.IsVisible and TextInput.IsVisible report true while book windows or mail typing are
 * active, and clear attack and block input under certain popups. FlightStyle and FlightCharacter
 * are float tuning sets, and FlightCharacter can be blended field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Pairs an entry's RectTransform, which anchors the gold prompt, with the gift key that
        /// InvestScope passes to GiftUp.Invest.
        /// </summary>
        private sealed class vo
        {
            public RectTransform at;
            public string gift;
        }

        private sealed partial class vr
        {
            public RavenBook.vo hdq;
            public bool w;
            public void AskGold()
            {
                // Passes no ability id, unlike AbilityScope.AskGold, so the prompt is not tied to
                // one ability.
                RavenBook.GoldAsk(hdq.at, w, null, false);
            }
        }

        /// <summary>
        /// A class rather than a plain bool, so every AbilityScope holding the same instance reads
        /// the current flag when it fires, not a copy taken when it was built.
        /// </summary>
        private sealed class SideScope
        {
            public bool m;
        }

        private sealed class AbilityScope
        {
            public RavenBook.SideScope side;
            public RavenBook.vo entry;
            public RavenAbility ab;
            public string why;
            /// <summary>
            /// Builds a bold name, a blank line, then the level text for the ability id; a non-null
            /// why adds another blank line and the reason in red, so an ability with no reason
            /// shows only the first two parts.
            /// </summary>
            public string TipText()
            {
                string text = "<b>" + this.ab.Plain + "</b>\n\n" + GiftUp.LevelsText(this.ab.Id);
                if (this.why != null)
                {
                    text = text + "\n\n<color=#FF6B6B>" + this.why + "</color>";
                }
                return text;
            }
            public void AskGold()
            {
                RavenBook.GoldAsk(this.entry.at, this.side.m, this.ab.Id, false);
            }
        }

        private sealed class InvestScope
        {
            public RavenBook.vo entry;
            public bool m;
            public RavenAbility a;
            public int lv;
            /// <summary>
            /// The popup is closed before investing so the redraw below does not show it again.
            /// GiftUp.Invest returns null on success and a message otherwise. On success a
            /// confirmation is built from the ability's plain name, falling back to the raw gift
            /// key when there is no ability, with lv written as a Roman numeral. Either text is
            /// shown, then the current tab is redrawn to show the new state.
            /// </summary>
            public void Invest()
            {
                RavenBook.ClosePopup();
                string text = GiftUp.Invest(Player.m_localPlayer, this.m, this.entry.gift);
                if (text == null)
                {
                    string plain = this.a != null ? this.a.Plain : this.entry.gift;
                    text = Lang.F("Золота руна в дарі «{0}»: рівень {1}.", new object[]
                    {
                        plain,
                        GiftUp.Roman(this.lv)
                    });
                }
                RavenBook.Tell(text);
                RavenBook.Show(RavenBook._tab, true);
            }
            public void AskGold()
            {
                RavenBook.GoldAsk(this.entry.at, this.m, null, false);
            }
        }

        private sealed class RuneScope
        {
            public Player p;
            public RuneDef r;
            /// <summary>
            /// A non-null result from RuneBook.TakeOff is a message to show; the tab is redrawn in
            /// both cases.
            /// </summary>
            public void TakeOff()
            {
                RavenBook.ClosePopup();
                string text = RuneBook.TakeOff(this.p, this.r.Id);
                if (text != null)
                {
                    RavenBook.Tell(text);
                }
                RavenBook.Show(RavenBook._tab, true);
            }
        }

        private sealed class DressScope
        {
            public RavenBook.RuneScope rune;
            public bool w;
            public bool on;
            /// <summary>
            /// When the rune is already worn, the put-on call is skipped and only the redraw
            /// happens. A null result from RuneBook.PutOn means success, and only then is w stored
            /// in _dressMunin; on failure the message is shown and the stored side is left
            /// unchanged.
            /// </summary>
            public void PutOn()
            {
                RavenBook.ClosePopup();
                if (!this.on)
                {
                    string text = RuneBook.PutOn(this.rune.p, this.rune.r.Id, this.w);
                    if (text != null)
                    {
                        RavenBook.Tell(text);
                    }
                    else
                    {
                        RavenBook._dressMunin = this.w;
                    }
                }
                RavenBook.Show(RavenBook._tab, true);
            }
        }

        private enum F
        {
            Head,
            Body,
            Italic,
            Rune
        }

        internal enum SheetKind
        {
            Label,
            Text,
            Attitude,
            Plus,
            Minus,
            Mind,
            Chips,
            Pair,
            Fold
        }

        private enum LState
        {
            Appear,
            Closed,
            Opening,
            Open,
            Folding
        }
    }

    /// <summary>
    /// The EventSystem puts hits from modules with a higher sortOrderPriority first, so 30000 lets
    /// the book's graphics take the pointer ahead of raycasters left at their default priority.
    /// </summary>
    internal sealed class BookRaycaster : GraphicRaycaster
    {
        public override int sortOrderPriority => 30000;
        public override int renderOrderPriority => 30000;
    }

    /// <summary>
    /// Passes enter, move and exit with the screen position to RavenBook. Text and Icons are
    /// delegates, so the hover content is built when it is needed and can reflect state that
    /// changed after the widget was made.
    /// </summary>
    internal sealed class RavenBookHover : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerMoveHandler
    {
        public Func<string> Text;

        public Func<List<RavenBookHover.Icon>> Icons;

        internal sealed class Icon
        {
            public Sprite Sprite;

            public bool Star;

            /// <summary>
            /// Defaults to true, so an icon counts as lit unless the builder clears it.
            /// </summary>
            public bool Lit = true;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            RavenBook.HoverOn(this, e.position);
        }

        public void OnPointerMove(PointerEventData e)
        {
            RavenBook.HoverMove(this, e.position);
        }

        public void OnPointerExit(PointerEventData e)
        {
            RavenBook.HoverOff(this);
        }

        /// <summary>
        /// Ends the hover when the widget is hidden, so a tooltip does not stay up for an object
        /// that is no longer shown.
        /// </summary>
        private void OnDisable()
        {
            RavenBook.HoverOff(this);
        }
    }

    /// <summary>
    /// Swaps the attached Graphic's colour between a fixed hover colour and Rest. Rest starts as
    /// fully transparent black, so the creator must set it or the link vanishes after the first
    /// exit.
    /// </summary>
    internal sealed class BookLink : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        public Color Rest;

        public Action Click;

        internal static readonly Color Discord = new Color(0.34509805f, 0.39607844f, 0.9490196f, 1f);

        private void Set(Color c)
        {
            Graphic component = base.GetComponent<Graphic>();
            if (component != null)
            {
                component.color = c;
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            this.Set(BookLink.Discord);
        }

        public void OnPointerExit(PointerEventData e)
        {
            this.Set(this.Rest);
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only a left click runs Click; right and middle clicks are ignored, and a null Click
            // does nothing.
            if (e.button == PointerEventData.InputButton.Left)
            {
                if (this.Click != null)
                {
                    this.Click();
                }
            }
        }

        /// <summary>
        /// Restores the rest colour so a link hidden while hovered does not come back highlighted.
        /// </summary>
        private void OnDisable()
        {
            this.Set(this.Rest);
        }
    }

    internal sealed class NickHover : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        public Image Fill;

        public Image Line;

        public Color FillOn;

        public Color LineOn;

        private Color _fillRest;

        private Color _lineRest;

        private bool _on;

        private bool _rested;

        private float _k;

        /// <summary>
        /// Captures the rest colours once, on the first pointer enter, so colours assigned after
        /// the component was added become the baseline. Until then Update and Apply do nothing.
        /// </summary>
        private void Rest()
        {
            if (!this._rested)
            {
                this._rested = true;
                if (this.Fill != null)
                {
                    this._fillRest = this.Fill.color;
                }
                if (this.Line != null)
                {
                    this._lineRest = this.Line.color;
                }
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            this.Rest();
            this._on = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            this._on = false;
        }

        private void OnDisable()
        {
            this._on = false;
            this._k = 0f;
            this.Apply();
        }

        /// <summary>
        /// _k moves at 1/0.1 per second, so a full fade in or out takes 0.1 s of real time whatever
        /// the time scale.
        /// </summary>
        private void Update()
        {
            if (this._rested)
            {
                float b = this._on ? 1f : 0f;
                if (!Mathf.Approximately(this._k, b))
                {
                    this._k = Mathf.MoveTowards(this._k, b, Time.unscaledDeltaTime / 0.1f);
                    this.Apply();
                }
            }
        }

        /// <summary>
        /// SmoothStep eases _k, then scales the object up to 1.04 and blends Fill and Line toward
        /// their hover colours. At _k = 0.5 the ease is 0.5, giving scale 1.02 and colours halfway.
        /// </summary>
        private void Apply()
        {
            if (this._rested)
            {
                float t = Mathf.SmoothStep(0f, 1f, this._k);
                base.transform.localScale = Vector3.one * (1f + 0.04f * t);
                if (this.Fill != null)
                {
                    this.Fill.color = Color.Lerp(this._fillRest, this.FillOn, t);
                }
                if (this.Line != null)
                {
                    this.Line.color = Color.Lerp(this._lineRest, this.LineOn, t);
                }
            }
        }
    }

    /// <summary>
    /// Animates a toggle-style button. A hover weight drives background, edge, ring, text colour
    /// and scale, and a separate press weight darkens the background on top.
    /// </summary>
    internal sealed class SwitchHover : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IPointerUpHandler
    {
        private Image _bg;

        private Image _edge;

        private Image _ring;

        private TMP_Text _text;

        private Color _bg0;

        private Color _edge0;

        private Color _ring0;

        private Color _text0;

        private Color _bg1;

        private Color _text1;

        private Color _press1;

        private float _w;

        private float _want;

        private float _press;

        private float _pressWant;

        private static readonly Color Gold = new Color(0.659f, 0.518f, 0.227f, 1f);

        /// <summary>
        /// Adds the component and snapshots the current colours as the rest state, so colours must
        /// be final before this call. bg, edge and text are read directly and must be non-null;
        /// ring is optional and falls back to clear. Hover background is raven at 25% alpha, press
        /// is deep at 40%, and hover text sits halfway between the current text colour and deep.
        /// </summary>
        internal static void On(RectTransform r, Image bg, Image edge, Image ring, TMP_Text text, Color raven, Color deep)
        {
            SwitchHover hover = r.gameObject.AddComponent<SwitchHover>();
            hover._bg = bg;
            hover._edge = edge;
            hover._ring = ring;
            hover._text = text;
            hover._bg0 = bg.color;
            hover._edge0 = edge.color;
            hover._ring0 = ((ring != null) ? ring.color : Color.clear);
            hover._text0 = text.color;
            hover._bg1 = new Color(raven.r, raven.g, raven.b, 0.25f);
            hover._press1 = new Color(deep.r, deep.g, deep.b, 0.4f);
            hover._text1 = Color.Lerp(text.color, deep, 0.5f);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            this._want = 1f;
        }

        public void OnPointerExit(PointerEventData e)
        {
            // Leaving also drops the press, so dragging off a held button releases its pressed
            // look.
            this._want = 0f;
            this._pressWant = 0f;
        }

        public void OnPointerDown(PointerEventData e)
        {
            this._pressWant = 1f;
        }

        public void OnPointerUp(PointerEventData e)
        {
            this._pressWant = 0f;
        }

        private void OnDisable()
        {
            // Zeroes both targets and both current weights, then repaints, so a disabled switch
            // snaps to rest with no fade.
            this._want = (this._w = (this._press = (this._pressWant = 0f)));
            this.Paint();
        }

        private void Update()
        {
            // Skips work once both weights reach their targets. Hover takes 0.1 s and press 0.06 s
            // for a full change, so a press responds faster than the hover fade.
            if (!(Mathf.Approximately(this._w, this._want) && Mathf.Approximately(this._press, this._pressWant)))
            {
                this._w = Mathf.MoveTowards(this._w, this._want, Time.unscaledDeltaTime / 0.1f);
                this._press = Mathf.MoveTowards(this._press, this._pressWant, Time.unscaledDeltaTime / 0.06f);
                this.Paint();
            }
        }

        private void Paint()
        {
            // Smoothstep on the hover weight: _w = 0.25 gives 0.0625 × 2.5 = 0.15625. The press
            // weight below is applied linearly, on top of the already blended hover background.
            float eased = this._w * this._w * (3f - 2f * this._w);
            if (this._bg != null)
            {
                this._bg.color = Color.Lerp(Color.Lerp(this._bg0, this._bg1, eased), this._press1, this._press);
            }
            if (this._edge != null)
            {
                this._edge.color = Color.Lerp(this._edge0, SwitchHover.Gold, eased);
            }
            if (this._ring != null)
            {
                this._ring.color = Color.Lerp(this._ring0, SwitchHover.Gold, eased);
            }
            if (this._text != null)
            {
                this._text.color = Color.Lerp(this._text0, this._text1, eased);
            }
            base.transform.localScale = Vector3.one * (1f + 0.04f * eased);
        }
    }

    /// <summary>
    /// Uses CrossFadeColor, which tints the CanvasRenderer rather than Graphic.color, so the colour
    /// set on the graphic is kept. The rest tint of 0.92 grey brightens to white over 0.08 s of
    /// unscaled time on hover.
    /// </summary>
    internal sealed class BookGlow : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        private static readonly Color Rest = new Color(0.92f, 0.92f, 0.92f, 1f);

        private void Start()
        {
            Graphic component = base.GetComponent<Graphic>();
            if (component != null)
            {
                component.CrossFadeColor(BookGlow.Rest, 0f, true, true);
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            Graphic component = base.GetComponent<Graphic>();
            if (component != null)
            {
                component.CrossFadeColor(Color.white, 0.08f, true, true);
            }
        }

        public void OnPointerExit(PointerEventData e)
        {
            Graphic component = base.GetComponent<Graphic>();
            if (component != null)
            {
                component.CrossFadeColor(BookGlow.Rest, 0.08f, true, true);
            }
        }

        private void OnDisable()
        {
            Graphic component = base.GetComponent<Graphic>();
            if (component != null)
            {
                component.CrossFadeColor(BookGlow.Rest, 0f, true, true);
            }
        }
    }

    internal sealed class RavenBookDrag : MonoBehaviour, IDragHandler
    {
        public void OnDrag(PointerEventData e)
        {
            // Horizontal drag is halved and inverted: dragging 40 px to the right calls Turn(-20).
            OutfitStage.Turn(-e.delta.x * 0.5f);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    internal static class RavenBookAsWindowPatch
    {
        /// <summary>
        /// Only raises the result to true when any listed book window is open; it never lowers a
        /// true result from the original method.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (RavenBook.IsOpen || RavenBook.NestWindowOpen || RavenBook.TreeWindowOpen || RavenBook.LetterOpen || RavenBook.BindResultOpen || RavenBook.InviteOpen || RavenBook.PickOpen || RavenBook.OmenOpen)
            {
                __result = true;
            }
            if (RavenBook.TalkOpen || RavenBook.SheetOpen)
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// Blends Targets, an optional Fill and an optional scale between normal and hover. When Source
    /// is set, this component follows Source's Over flag instead of its own, so one element can
    /// light up with another's hover.
    /// </summary>
    internal sealed class InkHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Graphic[] Targets;

        internal Color Normal;

        internal Color HoverColor;

        internal Color FillNormal;

        internal Color FillHover;

        internal Image Fill;

        internal float Grow;

        internal InkHover Source;

        internal bool Over;

        /// <summary>
        /// -1 marks "not yet shown", so the first Update snaps straight to the current target
        /// instead of fading in from nothing.
        /// </summary>
        private float _k = -1f;

        public void OnPointerEnter(PointerEventData e)
        {
            this.Over = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            this.Over = false;
        }

        /// <summary>
        /// Sets _k to 0 rather than -1, so after re-enabling, a hovered element fades in instead of
        /// snapping.
        /// </summary>
        private void OnDisable()
        {
            this.Over = false;
            this._k = 0f;
            this.Apply();
        }

        private void Update()
        {
            bool hovered = Source != null ? Source.Over : Over;
            float target = hovered ? 1f : 0f;

            // Exact comparison works because MoveTowards lands exactly on the target once the
            // remaining step is small enough.
            if (_k == target)
                return;

            if (_k < 0f)
                _k = target;
            else
                _k = Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime / 0.12f);

            Apply();
        }

        private void Apply()
        {
            Color c = Color.Lerp(Normal, HoverColor, _k);

            // A Grow of 0 leaves the scale untouched; Grow 0.1 scales up to 1.1 at full hover.
            if (Grow > 0f)
                transform.localScale = Vector3.one * (1f + Grow * _k);

            if (Targets != null)
            {
                foreach (Graphic g in Targets)
                {
                    if (g != null)
                        g.color = c;
                }
            }

            if (Fill != null)
            {
                Fill.color = Color.Lerp(FillNormal, FillHover, _k);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class InviteNoSwingPatch
    {
        /// <summary>
        /// Acts only for the local player and only while the invite, pick or omen window is open.
        /// All six attack and block inputs are forced false, so clicks on those windows do not also
        /// swing or block.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            if ((RavenBook.InviteOpen || RavenBook.PickOpen || RavenBook.OmenOpen) && __instance == Player.m_localPlayer)
            {
                attack = (attackHold = (secondaryAttack = (secondaryAttackHold = (block = (blockHold = false)))));
            }
        }
    }

    /// <summary>
    /// Exposes whether the pointer is over the seal as a flag; OnDisable clears it so a hidden seal
    /// does not stay marked as hovered.
    /// </summary>
    internal sealed class LetterSealHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal bool Over;

        public void OnPointerEnter(PointerEventData e)
        {
            this.Over = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            this.Over = false;
        }

        private void OnDisable()
        {
            this.Over = false;
        }
    }

    internal sealed class ChoiceGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private Image _fill;

        private Image _line;

        private Color _fill0;

        private Color _line0;

        private Color _gold;

        private float _w;

        private float _want;

        /// <summary>
        /// The fill is the Image on r itself and the line is the Image on a child named "Line". A
        /// missing one gets a clear baseline and is skipped when painting.
        /// </summary>
        internal static void On(RectTransform r, Color gold)
        {
            ChoiceGlow glow = r.gameObject.AddComponent<ChoiceGlow>();
            glow._fill = r.GetComponent<Image>();
            Transform line = r.Find("Line");
            glow._line = ((line != null) ? line.GetComponent<Image>() : null);
            glow._fill0 = ((glow._fill != null) ? glow._fill.color : Color.clear);
            glow._line0 = ((glow._line != null) ? glow._line.color : Color.clear);
            glow._gold = gold;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            this._want = 1f;
        }

        public void OnPointerExit(PointerEventData e)
        {
            this._want = 0f;
        }

        private void OnDisable()
        {
            this._want = 0f;
            this._w = 0f;
            this.Paint();
        }

        private void Update()
        {
            if (!Mathf.Approximately(this._w, this._want))
            {
                // Moves at 7 units per second, so a full fade takes about 0.14 s.
                this._w = Mathf.MoveTowards(this._w, this._want, Time.unscaledDeltaTime * 7f);
                this.Paint();
            }
        }

        private void Paint()
        {
            float eased = this._w * this._w * (3f - 2f * this._w);
            if (this._fill != null)
            {
                this._fill.color = Color.Lerp(this._fill0, new Color(1f, 0.93f, 0.74f, 0.75f), eased);
            }
            if (this._line != null)
            {
                // The line's target is the gold with red scaled by 1.25 and green by 1.2 at full
                // alpha: a gold of (0.6, 0.5, 0.2) becomes (0.75, 0.6, 0.2).
                this._line.color = Color.Lerp(this._line0, new Color(this._gold.r * 1.25f, this._gold.g * 1.2f, this._gold.b, 1f), eased);
            }
        }
    }

    internal sealed class SealPulse : MonoBehaviour
    {
        internal Image Ring;

        internal Image Ring2;

        internal Image Halo;

        internal Image FaceImg;

        internal Transform Face;

        internal Color FaceColor = Color.white;

        private static readonly Color Gold = BookArt.Gold;

        private static readonly Color Bright = new Color(1f, 0.86f, 0.42f);

        /// <summary>
        /// The face breathes up to 1.08 scale and up to 35% toward Bright, and the halo alpha
        /// swings between 0.35 and 0.8. Each element is optional and skipped when null.
        /// </summary>
        private void Update()
        {
            float unscaledTime = Time.unscaledTime;
            // pulse swings between 0 and 1 with a period of 2π/3.6, about 1.75 s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(unscaledTime * 3.6f);
            if (this.Face != null)
            {
                this.Face.localScale = Vector3.one * (1f + 0.08f * pulse);
            }
            if (this.FaceImg != null)
            {
                this.FaceImg.color = Color.Lerp(this.FaceColor, SealPulse.Bright, 0.35f * pulse);
            }
            if (this.Halo != null)
            {
                this.Halo.color = new Color(SealPulse.Bright.r, SealPulse.Bright.g, SealPulse.Bright.b, 0.35f + 0.45f * pulse);
            }
            // Rings cycle every 1.4 s; the second is offset by half a cycle (0.7 s), so one ring
            // is always part-way through its expansion.
            SealPulse.Wave(this.Ring, unscaledTime / 1.4f);
            SealPulse.Wave(this.Ring2, unscaledTime / 1.4f + 0.5f);
        }

        private static void Wave(Image ring, float x)
        {
            if (ring != null)
            {
                float progress = Mathf.Repeat(x, 1f);
                ring.rectTransform.localScale = Vector3.one * (1f + 0.45f * progress);
                // Each ring grows to 1.45 times its size while alpha falls as (1 - progress)². At progress = 0.5
                // the alpha is 0.25, so rings vanish as they reach full size.
                ring.color = new Color(SealPulse.Bright.r, SealPulse.Bright.g, SealPulse.Bright.b, 1f * (1f - progress) * (1f - progress));
            }
        }
    }

    /// <summary>
    /// Animates a page swap over 0.26 s: the body's height eases from one value to another while
    /// the old page fades out and the new page fades in.
    /// </summary>
    internal sealed class MailMorph : MonoBehaviour
    {
        private const float Time_ = 0.26f;

        private LayoutElement _body;

        private RectTransform _old;

        private CanvasGroup _oldG;

        private CanvasGroup _newG;

        private float _from;

        private float _to;

        private float _start;

        private float _oldFrom = 1f;

        internal void Begin(LayoutElement body, RectTransform old, RectTransform page, float from, float to)
        {
            // A swap that starts before the last one finished destroys the previous outgoing page
            // at once, so only one old page is ever fading.
            if (this._old != null)
            {
                Object.Destroy(this._old.gameObject);
            }
            this._body = body;
            this._old = old;
            this._from = from;
            this._to = to;
            this._start = Time.unscaledTime;
            this._oldG = ((old != null) ? old.GetComponent<CanvasGroup>() : null);
            this._oldFrom = ((this._oldG != null) ? this._oldG.alpha : 1f);
            if (this._oldG != null)
            {
                // The fading page stops taking pointer events, so clicks reach the new page during
                // the swap.
                this._oldG.blocksRaycasts = false;
            }
            this._newG = page.GetComponent<CanvasGroup>();
            if (this._newG != null)
            {
                this._newG.alpha = 0f;
            }
            // Enabling and running one Update right away puts height and alphas in their start
            // state before the next frame is drawn.
            base.enabled = true;
            this.Update();
        }

        private void Update()
        {
            // A destroyed body ends the animation without touching the pages.
            if (this._body == null)
            {
                base.enabled = false;
            }
            else
            {
                float a = Mathf.Clamp01((Time.unscaledTime - this._start) / 0.26f);
                float eased = a * a * (3f - 2f * a);
                // Setting both minHeight and preferredHeight makes the layout follow the animated
                // value even when content would ask for a different size.
                this._body.minHeight = (this._body.preferredHeight = Mathf.Lerp(this._from, this._to, eased));
                if (this._oldG != null)
                {
                    // The old page fades over the first 45% and the new page over the last 65%, so
                    // they overlap between 35% and 45%. At a = 0.4 the old alpha is about 0.11 ×
                    // its start and the new about 0.08.
                    this._oldG.alpha = this._oldFrom * (1f - Mathf.Clamp01(a / 0.45f));
                }
                if (this._newG != null)
                {
                    this._newG.alpha = Mathf.Clamp01((a - 0.35f) / 0.65f);
                }
                // When the animation finishes, the old page is destroyed and the component
                // disables itself until the next Begin.
                if (a >= 1f)
                {
                    if (this._old != null)
                    {
                        Object.Destroy(this._old.gameObject);
                    }
                    this._old = null;
                    this._oldG = null;
                    base.enabled = false;
                }
            }
        }
    }

    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class PostTypingPatch
    {
        /// <summary>
        /// Only raises a false result while mail typing is active, so code that checks
        /// TextInput.IsVisible sees text entry as open.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (!__result && RavenBook.MailTyping)
            {
                __result = true;
            }
        }
    }

    internal sealed class RavenPick
    {
        public string Title;

        public string Say;

        public string Sub;

        public Func<bool, string> WhyNot;

        public Func<bool, string> Note;

        public Func<bool, string> Act;
    }

    internal sealed class SparkBreath : MonoBehaviour
    {
        internal float Low = 0.5f;

        internal float High = 0.9f;

        private Image _im;

        private float _phase;

        /// <summary>
        /// The random phase puts sparks out of step with each other. A nested Canvas is rebuilt
        /// separately from its parent, so the per-frame alpha change does not rebuild the
        /// surrounding UI. raycastTarget is off so sparks never block clicks.
        /// </summary>
        private void Awake()
        {
            this._im = base.GetComponent<Image>();
            this._phase = UnityEngine.Random.value * 6.28f;
            if (this._im != null)
            {
                this._im.raycastTarget = false;
            }
            if (base.GetComponent<Canvas>() == null)
            {
                base.gameObject.AddComponent<Canvas>();
            }
        }

        private void Update()
        {
            if (this._im != null)
            {
                Color color = this._im.color;
                // Alpha swings between Low and High with a period of 2π/2.2, about 2.86 s.
                color.a = Mathf.Lerp(this.Low, this.High, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f + this._phase));
                this._im.color = color;
            }
        }
    }

    internal sealed class FlightStyle
    {
        public float Cruise;

        public float Top;

        public float Accel;

        public float Turn;

        public float Bank;

        public float Glide;

        public float Beat;
    }

    internal sealed class FlightCharacter
    {
        public float TurnCap;

        public float SharpCap;

        public float TurnAccel;

        public float CurveMin;

        public float CurveMax;

        public float BankEase;

        public float PitchEase;

        public float Bend;

        public float SwitchMul;

        public float KeepAdd;

        public float TplSpeed;

        public float TplTurn;

        public float TplBank;

        public float TplBeat;

        public float TrickTempo;

        public float TrickSize;

        public float TrickVary;

        public float StoopUp;

        public float ArcSide;

        public float ReUp;

        public float ReBack;

        public float BounceBack;

        public float BounceUp;

        public float StrikeSharp;

        public float Wobble;

        public float Twitch;

        public float LandBackMin;

        public float LandBackMax;

        public float LandUpMin;

        public float LandUpMax;

        public float LandSideMin;

        public float LandSideMax;

        public float FlareMin;

        public float FlareMax;

        public float ClipMin;

        public float ClipMax;

        public float LandTilt;

        public float SettleNone;

        public float SettleHop;

        public float SettleFlap;

        public float SettleStep;

        public float SettleHopFlap;

        public float CrouchMin;

        public float CrouchMax;

        public float CrouchDepth;

        public float PushMul;

        public float VeerMax;

        public float Unfold;

        /// <summary>
        /// Every public instance field is a float, which Lerp relies on when it casts each value.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo[] Fields = typeof(FlightCharacter).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// A memberwise clone; since all fields are floats, the copy is fully independent of the
        /// source.
        /// </summary>
        internal FlightCharacter Copy()
        {
            return (FlightCharacter)base.MemberwiseClone();
        }

        /// <summary>
        /// Blends every field as a + (b - a) × t with no clamping, so t outside 0..1 extrapolates.
        /// With a field of 2 in a and 6 in b, t = 0.25 gives 3, and t = 1.5 gives 8.
        /// </summary>
        internal static FlightCharacter Lerp(FlightCharacter a, FlightCharacter b, float t)
        {
            FlightCharacter flightCharacter = new FlightCharacter();
            foreach (var fieldInfo in Fields)
            {
                float aValue = (float)fieldInfo.GetValue(a);
                float bValue = (float)fieldInfo.GetValue(b);
                fieldInfo.SetValue(flightCharacter, aValue + (bValue - aValue) * t);
            }
            return flightCharacter;
        }
    }
}
