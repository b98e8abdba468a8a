/*
 * Implements the pointer-driven behaviours of the book windows and the Harmony postfixes that make
 * the game treat those windows and letter typing as open store and text-input windows. Dragging in
 * the nest window goes from NwDrag to NwDrop through fields shared in RavenBook: OnBeginDrag
 * stores the dragged prefab and builds a ghost icon, OnDrop reads that prefab to add an offer, and
 * OnEndDrag clears both. The hover helpers ease colours and scale with unscaled time, so they keep
 * animating when game time is stopped. MailMorph cross-fades two letter pages while resizing the
 * body, and FlightCharacter blends two parameter sets field by field through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex;

internal static partial class RavenBook
{
    // Drag source in the nest window: carries an item prefab and shows a ghost icon under the pointer.
    internal sealed partial class NwDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public void OnBeginDrag(PointerEventData e)
        {
            // The prefab is stored before the early return, so a drop can still succeed when no
            // ghost icon can be built.
            _nwDragging = Prefab;
            if (_nwRoot == null || Icon == null) return;
            // Only one ghost exists at a time, so a ghost left over from an earlier drag is
            // destroyed first.
            if (_nwGhost != null) Destroy(_nwGhost.gameObject);
            _nwGhost = RavenBook.Rect("Ghost", _nwRoot.transform);
            _nwGhost.sizeDelta = new Vector2(52f, 52f);
            Image img = _nwGhost.gameObject.AddComponent<Image>();
            img.sprite = Icon;
            img.preserveAspect = true;
            // The ghost does not block raycasts, so the pointer still reaches the drop target
            // under it and NwDrop receives the drop.
            img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, 0.85f);
            // Places the ghost under the pointer at once instead of waiting for the first drag
            // move.
            OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (_nwGhost == null) return;
            Vector2 local;
            // A null camera converts the screen point the way an overlay canvas needs.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)_nwRoot.transform, e.position, null, out local);
            // Centred anchors make anchoredPosition an offset from the root's middle, which
            // matches the local point when the root's pivot is centred.
            _nwGhost.anchorMin = _nwGhost.anchorMax = new Vector2(0.5f, 0.5f);
            _nwGhost.anchoredPosition = local;
        }

        public void OnEndDrag(PointerEventData e)
        {
            // Unity sends OnDrop before OnEndDrag, so the drop has already read _nwDragging by the
            // time this clears the shared drag state.
            if (_nwGhost != null) Destroy(_nwGhost.gameObject);
            _nwGhost = null;
            _nwDragging = null;
        }
    }

    // Drop target in the nest window; Shift puts in the whole stack.
    internal sealed class NwDrop : MonoBehaviour, IDropHandler
    {
        /// <summary>
        /// Slot index passed to AddOffer.
        /// </summary>
        internal int Index;

        public void OnDrop(PointerEventData e)
        {
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(_nwDragging)) return;
            // With Shift held the requested count is int.MaxValue, otherwise it is one.
            bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            string err = AddOffer(p, _nwDragging, all ? int.MaxValue : 1, Index);
            if (err != null) Tell(err);
            // The drag is cleared and the window redrawn even when AddOffer returned an error.
            _nwDragging = null;
            NestWindowDraw();
        }
    }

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
}

internal sealed class BookRaycaster : GraphicRaycaster
{
    /// <summary>
    /// EventSystem ranks raycasters by these priorities, so hits from this raycaster are sorted
    /// ahead of hits from raycasters with lower values.
    /// </summary>
    public override int sortOrderPriority => 30000;
    public override int renderOrderPriority => 30000;
}

internal sealed class RavenBookHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
{
    public Func<string> Text;
    public Func<List<Icon>> Icons;

    public void OnPointerEnter(PointerEventData e) => RavenBook.HoverOn(this, e.position);
    public void OnPointerMove(PointerEventData e) => RavenBook.HoverMove(this, e.position);
    public void OnPointerExit(PointerEventData e) => RavenBook.HoverOff(this);
    /// <summary>
    /// Disabling mid-hover also ends the hover, so no tooltip stays behind for a hidden element.
    /// </summary>
    private void OnDisable() => RavenBook.HoverOff(this);

    internal sealed class Icon
    {
        public Sprite Sprite;
        public bool Star;
        public bool Lit = true;
    }
}

internal sealed class BookLink : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    internal static readonly Color Discord = new Color(0.34509805f, 0.39607844f, 0.9490196f, 1f);

    public Color Rest;
    public Action Click;

    /// <summary>
    /// Looks up the Graphic on each call and does nothing if the object has none.
    /// </summary>
    private void Set(Color c)
    {
        Graphic g = GetComponent<Graphic>();
        if (g != null) g.color = c;
    }

    public void OnPointerEnter(PointerEventData e) => Set(Discord);
    public void OnPointerExit(PointerEventData e) => Set(Rest);

    public void OnPointerClick(PointerEventData e)
    {
        // Only a left click runs the action.
        if (e.button == PointerEventData.InputButton.Left && Click != null) Click();
    }

    /// <summary>
    /// Restores the rest colour so a link hidden while hovered does not come back highlighted.
    /// </summary>
    private void OnDisable() => Set(Rest);
}

internal sealed class NickHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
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

    private void Rest()
    {
        // Rest colours are captured once, at the first pointer enter; later changes to Fill or
        // Line colours are not picked up.
        if (_rested) return;
        _rested = true;
        if (Fill != null) _fillRest = Fill.color;
        if (Line != null) _lineRest = Line.color;
    }

    public void OnPointerEnter(PointerEventData e)
    {
        Rest();
        _on = true;
    }

    public void OnPointerExit(PointerEventData e) => _on = false;

    private void OnDisable()
    {
        // Snaps straight back to rest scale and colours instead of easing out.
        _on = false;
        _k = 0f;
        Apply();
    }

    private void Update()
    {
        // Before the first hover there are no captured rest colours, so nothing animates.
        if (!_rested) return;
        float target = _on ? 1f : 0f;
        if (Mathf.Approximately(_k, target)) return;
        // A full swing from 0 to 1 takes 0.1 s of unscaled time.
        _k = Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime / 0.1f);
        Apply();
    }

    private void Apply()
    {
        if (!_rested) return;
        // At full hover the scale is 1.04, for example, and halfway (_k 0.5) SmoothStep also gives
        // 0.5, so the scale is 1.02.
        float t = Mathf.SmoothStep(0f, 1f, _k);
        transform.localScale = Vector3.one * (1f + 0.04f * t);
        if (Fill != null) Fill.color = Color.Lerp(_fillRest, FillOn, t);
        if (Line != null) Line.color = Color.Lerp(_lineRest, LineOn, t);
    }
}

internal sealed class BookGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private static readonly Color Rest = new Color(0.92f, 0.92f, 0.92f, 1f);

    private void Start()
    {
        Graphic g = GetComponent<Graphic>();
        // CrossFadeColor tints the canvas renderer rather than Graphic.color, and a duration of 0
        // applies the 0.92 grey instantly.
        if (g != null) g.CrossFadeColor(Rest, 0f, true, true);
    }

    public void OnPointerEnter(PointerEventData e)
    {
        Graphic g = GetComponent<Graphic>();
        if (g != null) g.CrossFadeColor(Color.white, 0.08f, true, true);
    }

    public void OnPointerExit(PointerEventData e)
    {
        Graphic g = GetComponent<Graphic>();
        if (g != null) g.CrossFadeColor(Rest, 0.08f, true, true);
    }

    private void OnDisable()
    {
        Graphic g = GetComponent<Graphic>();
        if (g != null) g.CrossFadeColor(Rest, 0f, true, true);
    }
}

internal sealed class RavenBookDrag : MonoBehaviour, IDragHandler
{
    /// <summary>
    /// Half the horizontal pointer movement, sign reversed, turns the outfit stage.
    /// </summary>
    public void OnDrag(PointerEventData e) => OutfitStage.Turn(-e.delta.x * 0.5f);
}

// While any book window is open the game treats it like the store window.
[HarmonyPatch(typeof(StoreGui), "IsVisible")]
internal static class RavenBookAsWindowPatch
{
    private static void Postfix(ref bool __result)
    {
        // The postfix only ever raises the result to true and never hides a real store window.
        if (RavenBook.IsOpen || RavenBook.NestWindowOpen || RavenBook.TreeWindowOpen || RavenBook.LetterOpen)
            __result = true;
    }
}

internal sealed class InkHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Graphic[] Targets;
    internal Color Normal;
    internal Color HoverColor;
    internal Color FillNormal;
    internal Color FillHover;
    internal Image Fill;
    internal InkHover Source;
    internal bool Over;
    /// <summary>
    /// -1 marks "never updated", so the first Update jumps straight to the target instead of
    /// animating.
    /// </summary>
    private float _k = -1f;

    public void OnPointerEnter(PointerEventData e) => Over = true;
    public void OnPointerExit(PointerEventData e) => Over = false;

    private void OnDisable()
    {
        Over = false;
        // Resetting to 0 instead of -1 makes the next enable ease in from the normal colour.
        _k = 0f;
        Apply();
    }

    private void Update()
    {
        // With a Source set, this component follows that component's hover state instead of its
        // own.
        bool over = Source != null ? Source.Over : Over;
        float target = over ? 1f : 0f;
        if (_k == target) return;
        // A full fade takes 0.12 s of unscaled time.
        _k = _k < 0f ? target : Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime / 0.12f);
        Apply();
    }

    private void Apply()
    {
        Color c = Color.Lerp(Normal, HoverColor, _k);
        if (Targets != null)
            foreach (Graphic g in Targets)
                if (g != null) g.color = c;
        if (Fill != null) Fill.color = Color.Lerp(FillNormal, FillHover, _k);
    }
}

internal sealed class LetterSealHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal bool Over;

    public void OnPointerEnter(PointerEventData e) => Over = true;
    public void OnPointerExit(PointerEventData e) => Over = false;
    private void OnDisable() => Over = false;
}

// Grows or shrinks the letter body while the old page fades out and the new one fades in.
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
        // Starting a new morph while one is running removes the previous outgoing page at once.
        if (_old != null) Destroy(_old.gameObject);
        _body = body;
        _old = old;
        _from = from;
        _to = to;
        _start = Time.unscaledTime;
        _oldG = old != null ? old.GetComponent<CanvasGroup>() : null;
        _oldFrom = _oldG != null ? _oldG.alpha : 1f;
        // The outgoing page stops taking pointer hits while it fades.
        if (_oldG != null) _oldG.blocksRaycasts = false;
        _newG = page.GetComponent<CanvasGroup>();
        if (_newG != null) _newG.alpha = 0f;
        enabled = true;
        // Runs one step at once so the body starts at the from-height in this frame.
        Update();
    }

    private void Update()
    {
        // If the body was destroyed, the morph simply stops.
        if (_body == null)
        {
            enabled = false;
            return;
        }
        float t = Mathf.Clamp01((Time.unscaledTime - _start) / Time_);
        // Smoothstep easing; for example, at t = 0.4 the old page is at 11% of its starting alpha
        // and the new page is at about 8%, because the old page fades over the first 45% of the
        // 0.26 s and the new page over the last 65%.
        float s = t * t * (3f - 2f * t);
        _body.minHeight = _body.preferredHeight = Mathf.Lerp(_from, _to, s);
        if (_oldG != null) _oldG.alpha = _oldFrom * (1f - Mathf.Clamp01(t / 0.45f));
        if (_newG != null) _newG.alpha = Mathf.Clamp01((t - 0.35f) / 0.65f);
        if (t < 1f) return;
        // When the morph ends, the old page is destroyed and the component disables itself until
        // the next Begin.
        if (_old != null) Destroy(_old.gameObject);
        _old = null;
        _oldG = null;
        enabled = false;
    }
}

// Typing a letter blocks game input like a text prompt does.
[HarmonyPatch(typeof(TextInput), "IsVisible")]
internal static class PostTypingPatch
{
    private static void Postfix(ref bool __result)
    {
        // Only turns a false result into true while a letter is being typed.
        if (!__result && RavenBook.MailTyping) __result = true;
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
    /// <summary>
    /// Cached once. Lerp casts every public instance field to float, so every such field must stay
    /// a float.
    /// </summary>
    internal static readonly FieldInfo[] Fields =
        typeof(FlightCharacter).GetFields(BindingFlags.Instance | BindingFlags.Public);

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
    /// A shallow copy is fully independent here because every field is a float value.
    /// </summary>
    internal FlightCharacter Copy() => (FlightCharacter)MemberwiseClone();

    internal static FlightCharacter Lerp(FlightCharacter a, FlightCharacter b, float t)
    {
        var c = new FlightCharacter();
        foreach (FieldInfo f in Fields)
        {
            float from = (float)f.GetValue(a);
            float to = (float)f.GetValue(b);
            // t is not clamped, so values outside 0..1 extrapolate; for example, from 2 to 4 with
            // t 0.25 gives 2.5, and with t 1.5 gives 5.
            f.SetValue(c, from + (to - from) * t);
        }
        return c;
    }
}
