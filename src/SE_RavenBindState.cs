using UnityEngine;

namespace WeldaVex;

// The status effect a brief bind puts on its target; the shield's icon
// shows its own text.

internal sealed class SE_RavenBindState : StatusEffect
{
    public int Kind;

    /// <summary>
    /// Only the shield kind replaces the icon text; every other kind keeps the base text.
    /// </summary>
    public override string GetIconText()
    {
        return Kind == 0 ? BindFx.ShieldText() : base.GetIconText();
    }
}
