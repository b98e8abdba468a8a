/*
 * Holds a build-tab flag at bit 30 (1073741824) and its name.
 */
namespace WeldaVex
{
    internal static class BuildTab
    {
        internal const Piece.UsageTagFlags Flag = (Piece.UsageTagFlags)(1 << 30);
        internal const string Name = "RavenWatch";
    }
}
