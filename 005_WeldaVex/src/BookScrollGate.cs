using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

/// <summary>
/// A book column's scroll only runs when its content is taller than the view.
/// The journal scrolls on a wheel that owns whatever the pointer is over, so an
/// idle ScrollRect under the pointer keeps reading and moving the wheel before
/// the game's list behind it ever sees it.
/// </summary>
internal sealed class BookScrollGate : MonoBehaviour
{
    internal ScrollRect Scroll;

    void LateUpdate()
    {
        if (Scroll == null || Scroll.content == null || Scroll.viewport == null)
        {
            return;
        }
        // A 1px margin keeps rounding from enabling a column whose content exactly fits.
        bool scrolls = Scroll.content.rect.height > Scroll.viewport.rect.height + 1f;
        if (Scroll.enabled != scrolls)
        {
            Scroll.enabled = scrolls;
        }
        // A column that stops scrolling snaps back to the top, or it would stay stuck mid-scroll.
        if (!scrolls && Scroll.content.anchoredPosition != Vector2.zero)
        {
            Scroll.content.anchoredPosition = Vector2.zero;
        }
    }
}
