namespace WeldaVex
{
    /// <summary>The body animator's layers (BodyClips.Slots of them) by what plays on each.</summary>
    internal static class BodyLayer
    {
        internal const int Rules = 0, Hold = 1, Front = 2, Listen = BodyClips.ListenSlot, Settle = BodyClips.SettleSlot, Preview = BodyClips.PreviewSlot;
    }

    /// <summary>The layer gestures and scenes play on (the front one).</summary>
    internal static class PAnimate
    {
        internal const int Body = BodyLayer.Front;
    }
}
