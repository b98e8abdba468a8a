/*
 * Lists elements; None is -1, outside the 0 to 7 range of Fire through Wind.
 */
namespace WeldaVex
{
    internal enum Element
    {
        None = -1,
        Fire = 0,
        Ice,
        Lightning,
        Life,
        Shadow,
        Blood,
        Runes,
        Wind,
    }
}
