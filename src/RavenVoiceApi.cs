/*
 * Static entry points through which an outside voice engine connects and reports back: each call
 * forwards to RavenVoice, posting a Ready, Result or Lost message, while Voices only stores a
 * count above zero.
 */
using System;

namespace WeldaVex
{
    public static class RavenVoiceApi
    {
        public const int Version = 1;
        public static bool Connect(IRavenVoiceEngine engine, string by) { return RavenVoice.Connect(engine, by); }
        public static void Ready(string info) { RavenVoice.Post(RavenVoice.MsgKind.Ready, 0, null, 0, info); }
        public static void Result(int id, float[] samples, int rate)
        { RavenVoice.Post(RavenVoice.MsgKind.Result, id, samples, rate, null); }
        public static void Lost(string why) { RavenVoice.Post(RavenVoice.MsgKind.Lost, 0, null, 0, why); }
        public static void Voices(int count) { if (count > 0) RavenVoice.VoiceCount = count; }
    }
}
