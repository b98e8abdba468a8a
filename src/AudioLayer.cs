/*
 * Declares two audio layers, Fight and Scene, as a closed set.
 */
namespace WeldaVex
{
    internal enum AudioLayer
    {
        Fight,
        Scene,
    }
}
