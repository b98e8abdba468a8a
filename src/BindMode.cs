/*
 * Declares three binding modes: Auto, Button and Motion, numbered from zero.
 */
namespace WeldaVex
{
    internal enum BindMode
    {
        Auto,
        Button,
        Motion,
    }
}
