using TMPro;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Keeps a book line's font size roughly fitting its real width: the style
/// sizes were tuned for one window width, there is no fixed width to aim at,
/// and AutoSizeTextContainer was never reliable because it scales and then
/// measures again in the same frame where nothing has reflowed yet.
/// <para/> Instead of scaling and re-measuring, this measures the one real
/// line once at Max and takes the size whose runs cover the room it sits in,
/// applied until the room or the text changes. Measures longer than the room
/// still shrink, to Min.
/// </summary>
internal sealed class BookFit : MonoBehaviour
{
    internal TMP_Text Text;
    internal float Max, Min;

    string _words;
    float _room = -1f;

    void LateUpdate()
    {
        if (Text == null)
        {
            return;
        }
        // Measured every frame; the cached words and room below stop the work when neither has
        // changed.
        float room = ((RectTransform)Text.transform).rect.width;
        string words = Text.text;
        if (words == _words && Mathf.Abs(room - _room) < 0.5f)
        {
            return;
        }
        _words = words;
        _room = room;
        // Cached before the guard, so a zero-width room is not remeasured until it grows or the
        // text changes.
        if (room <= 1f)
        {
            return;
        }
        Text.fontSize = Max;
        float width = Text.GetPreferredValues(words, float.PositiveInfinity, float.PositiveInfinity).x;
        // Scales linearly and floors to quarter points, e.g. Max 20, room 300, width 400 gives 15;
        // never below Min.
        float fit = width > room ? Mathf.Max(Min, Mathf.Floor(Max * room / width * 4f) / 4f) : Max;
        if (Mathf.Abs(Text.fontSize - fit) > 0.01f)
        {
            Text.fontSize = fit;
        }
    }
}
