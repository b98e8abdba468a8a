namespace WeldaVex
{
    // The status effect behind a bind state; the shield state shows its own icon text.
    internal sealed class SE_RavenBindState : StatusEffect
    {
        public int Kind;

        public override string GetIconText()
        {
            // Non-shield kinds keep the default icon text.
            if (Kind != 0) return base.GetIconText();
            return BindFx.ShieldText();
        }
    }
}
