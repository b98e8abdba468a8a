/*
 * Packs and unpacks a bird's shared sitting state in one 64-bit value, as the layout comment above
 * the class describes. Time is network seconds when a network instance exists, in tenths modulo
 * 2^22 (about 116.5 hours), and Age subtracts under the same mask so it survives wraparound. Look
 * angles are clamped to ±75° yaw and ±35° pitch and quantised symmetrically.
 */
using UnityEngine;

namespace WeldaVex
{
    // Стан кімнати пташки пакується в один long у ZDO:
    //   Tpl(15) Seed(8) Start(22, десяті секунди) Mood(2) Sit(4)
    //   Look(1) Yaw(6) Pitch(5) — заздалегідь відома амплітуда 150°/70°
    internal static class SitNet
    {
        public static readonly int KeyH = global::StringExtensionMethods.GetStableHashCode("RavenWatch_SitH");
        public static readonly int KeyM = global::StringExtensionMethods.GetStableHashCode("RavenWatch_SitM");
        const long Mask22 = (1 << 22) - 1;
        public const float LookYaw = 75f, LookPitch = 35f;

        /// <summary>
        /// Network time lets every machine compute the same age for a published start.
        /// </summary>
        public static double Seconds => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        public static long Now => (long)(Seconds * 10) & Mask22;
        /// <summary>
        /// Example: start 4194300 and now 5 give (5 - 4194300) &amp; Mask22 = 9, which is 0.9 s.
        /// </summary>
        public static float Age(long start) => (((Now - start) & Mask22) / 10f);

        public static long Pack(int tpl, int seed, long start, int mood, int sit, bool look, float yaw, float pitch)
        {
            long v = (tpl & 0x7FFFL);
            v |= (long)(seed & 0xFF) << 15;
            v |= (start & Mask22) << 23;
            v |= (long)(mood & 3) << 45;
            v |= (long)(sit & 15) << 47;
            v |= (long)(look ? 1 : 0) << 51;
            // Example: yaw 75 gives 1×31+31+1 = 63, the top of 6 bits, and yaw 0 gives 32, which
            // decodes back to 0.
            v |= Q(yaw / LookYaw, 31) << 52;
            v |= Q(pitch / LookPitch, 15) << 58;
            return v;
        }
        public static int Tpl(long v) => (int)(v & 0x7FFF);
        public static int Seed(long v) => (int)((v >> 15) & 0xFF);
        public static long Start(long v) => (v >> 23) & Mask22;
        public static int Mood(long v) => (int)((v >> 45) & 3);
        public static int Sit(long v) => (int)((v >> 47) & 15);
        public static bool Look(long v) => ((v >> 51) & 1) != 0;
        public static float Yaw(long v) => U((v >> 52) & 63, 31) * LookYaw;
        public static float Pitch(long v) => U((v >> 58) & 31, 15) * LookPitch;

        /// <summary>
        /// The result lies in 1..2×half+1, so it fits 6 bits for half 31 and 5 bits for half 15.
        /// </summary>
        static long Q(float x, int half) => Mathf.RoundToInt(Mathf.Clamp(x, -1f, 1f) * half) + half + 1;
        static float U(long q, int half) => (float)(q - half - 1) / half;
    }
}
