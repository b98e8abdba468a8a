namespace WeldaVex
{
    internal static class LastChanceLook
    {
        /// <summary>
        /// A const, so it can be used in attribute arguments and switch cases.
        /// </summary>
        internal const string ShieldName = "RavenWatch_HuginShield";
    }
}
