/*
 * Declares eleven flight situations, from Attack through Land, numbered from zero.
 */
namespace WeldaVex
{
    internal enum FlightSit
    {
        Attack,
        Home,
        Follow,
        Circle,
        Scout,
        Dome,
        Hover,
        TakeOff,
        Arrive,
        Dive,
        Land,
    }
}
