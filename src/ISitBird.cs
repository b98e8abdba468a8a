/*
 * Declares what a bird exposes: read-only state such as level, nerves, sleep, perch, owner, quirk
 * and partner, its ZDO for reading or writing, its SitDirector, and clip queries and playback. It
 * also declares the BirdMayDo, BirdDid and BirdMood calls, and BirdMood reports alert and drowsy
 * through out parameters.
 */
namespace WeldaVex
{
    internal interface ISitBird
    {
        bool BirdMunin { get; }
        int BirdLevel { get; }
        float BirdNerves { get; }
        bool BirdAsleep { get; }
        bool BirdDroopy { get; }
        float BirdSpeed { get; }
        bool BirdOnPerch { get; }
        Player BirdOwner { get; }
        bool BirdDecides { get; }
        bool BirdHears { get; }
        string BirdQuirk { get; }
        ZDO BirdZdo(bool write);
        int BirdKey { get; }
        ISitBird BirdPartner { get; }
        SitDirector BirdDir { get; }
        bool BirdHasClip(SitClip k);
        float BirdClipLength(int clip);
        void BirdPlay(SitRun r, float age);
        bool BirdMayDo();
        void BirdDid(float seconds, bool reaction);
        void BirdMood(out bool alert, out bool drowsy);
    }
}
