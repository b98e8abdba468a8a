/*
 * Declares four favour groups: Blood, Craft, Road and Gold, numbered from zero.
 */
namespace WeldaVex
{
    internal enum FavourGroup
    {
        Blood,
        Craft,
        Road,
        Gold,
    }
}
