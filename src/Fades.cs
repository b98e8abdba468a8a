namespace WeldaVex
{
    /// <summary>How long things fade in and out, in seconds: a person appearing or leaving, a fire going out.</summary>
    internal static class Fades
    {
        internal static float Person = 1.5f, Fire = 3f;
    }
}
