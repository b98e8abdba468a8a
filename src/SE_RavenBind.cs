/*
 * Status effect whose icon text comes from BindRun.BadgeText.
 */
namespace WeldaVex
{
    internal sealed class SE_RavenBind : StatusEffect
    {
        internal const string Id = "RavenWatch_Bind";

        public override string GetIconText()
        {
            return BindRun.BadgeText();
        }
    }
}
