/*
 * Declares four audio mix channels: World, Ambient, Music and Voice.
 */
namespace WeldaVex
{
    internal enum AudioMix
    {
        World,
        Ambient,
        Music,
        Voice,
    }
}
