using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

/// <summary>
/// Widens a skill bar's fill when its value changes. Each bar is its own image
/// now, because a bar-atlas fill would clip the progress marks (baked into the
/// border) to whatever width the atlas copy was.
/// <para/> The fill keeps its own height; only its width is set here.
/// <para/> The value is read on a timer, not every frame. Enumerating a
/// character's skills allocates, so reading it every frame was making garbage.
/// <para/> Each bar eases from its last shown value to its target, and its tier
/// stroke follows the shown width so the marks are never clipped. The eased
/// value is kept in one dictionary per key, so a panel that closes and reopens
/// resumes where the bar stood rather than running the easing again.
/// </summary>
internal sealed class BookBar : MonoBehaviour
{
    /// <summary>
    /// Static, so values outlive the panel and are shared by every bar with the same key.
    /// </summary>
    internal static readonly Dictionary<string, float> Last = new();
    internal static readonly Dictionary<string, float> LastWidth = new();
    const float PaintSeconds = 0.7f;
    const float ReadEvery = 0.2f;

    internal Func<float> Value;
    internal Func<Sprite> Stroke;
    internal RectTransform Fill;
    internal Image FillImage;
    internal string Key;
    internal bool AtOnce;

    float _shown, _born = -1f, _from, _target, _readAt = -1f;
    bool _started;
    Sprite _stroke;

    /// <summary>
    /// Put the last shown width back on the fill at once, so a bar that is
    /// rebuilt does not paint again from empty.
    /// </summary>
    internal void Resume()
    {
        if (Key == null || Fill == null || !LastWidth.TryGetValue(Key, out float width))
        {
            return;
        }
        Fill.sizeDelta = new Vector2(width, Fill.sizeDelta.y);
        if (FillImage != null)
        {
            // The fill only exists as a sprite now; an empty reading has to take it off or a
            // full-looking stroke sits over a blank bar.
            FillImage.enabled = width > 0f;
        }
    }

    void OnEnable()
    {
        // Each enable restarts the easing from the stored value and forces a fresh read.
        _started = false;
        _readAt = -1f;
    }

    void Update() => Paint();

    void Read()
    {
        if (_readAt >= 0f && Time.unscaledTime - _readAt < ReadEvery)
        {
            return;
        }
        _readAt = Time.unscaledTime;
        // A throwing or out-of-range reader shows as empty or clamped instead of breaking the
        // frame.
        try { _target = Mathf.Clamp01(Value()); }
        catch { _target = 0f; }
        if (Stroke != null)
        {
            try { _stroke = Stroke(); }
            catch { _stroke = null; }
        }
    }

    void Paint()
    {
        if (Fill == null || Value == null)
        {
            return;
        }
        Read();
        float target = _target;

        if (!_started)
        {
            _started = true;
            _born = Time.unscaledTime;
            // Resumes from the stored value; with none, AtOnce starts at the target and skips the
            // animation.
            _from = Key != null && Last.TryGetValue(Key, out float prev)
                ? prev
                : AtOnce ? target : 0f;
        }
        float t = Time.unscaledTime - _born;
        if (t < PaintSeconds)
        {
            float k = t / PaintSeconds;
            // Ease-out cubic: at k 0.5 the bar has covered 87.5% of the way.
            _shown = Mathf.Lerp(_from, target, 1f - (1f - k) * (1f - k) * (1f - k));
        }
        else
        {
            // After the intro, follows the target at four times the remaining gap per second, but
            // at least 0.25 per second.
            _shown = Mathf.MoveTowards(_shown, target, Time.unscaledDeltaTime * Mathf.Max(0.25f, Mathf.Abs(target - _shown) * 4f));
        }
        if (Key != null)
        {
            Last[Key] = _shown;
        }

        float trackW = ((RectTransform)transform).rect.width;
        // Before layout gives the track a width, nothing is sized.
        if (trackW <= 1f)
        {
            return;
        }
        // The marks run edge to mark, so the full tier at 100% fills the track itself; a
        // further 4px lets the stroke's outer border rim both ends rather than ending at the
        // first and last marks. At zero it is absent, so an empty bar renders no border and the
        // card's own plate is the whole bar.
        const float StrokeGrow = 4f;
        float wide = (trackW + StrokeGrow) * _shown;
        bool visible = _shown > 0.004f;
        if (FillImage != null && FillImage.enabled != visible)
        {
            FillImage.enabled = visible;
        }
        // Half pixels, and the size only when it has really moved: a sub-pixel size change every
        // frame rebuilds the bar's geometry and shows on screen as the bar shimmering forever.
        float width = Mathf.Round(Mathf.Max(wide, 28f) * 2f) / 2f;
        if (Mathf.Abs(Fill.sizeDelta.x - width) > 0.25f)
        {
            Fill.sizeDelta = new Vector2(width, Fill.sizeDelta.y);
        }
        if (Key != null)
        {
            // A hidden bar is stored as 0 so Resume switches its image off.
            LastWidth[Key] = visible ? width : 0f;
        }
        // One stroke per tier, swapped with no tween: whichever length has come has its border.
        if (_stroke != null && FillImage != null && FillImage.sprite != _stroke)
        {
            FillImage.sprite = _stroke;
        }
    }
}
