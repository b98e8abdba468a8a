/*
 * Plain mutable request describing how a voice clip should be played; callers fill the fields,
 * Volume and Stretch default to 1, Owner to an empty string, and the rest start at zero, null or
 * false.
 */
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Запрос на голос.
    /// </summary>
    internal sealed class SoundAsk
    {
        public AudioBank.Entry Try;

        public AudioClip Clip;

        public float Pitch;

        public float Volume = 1f;

        public float Stretch = 1f;

        public float Range;

        public bool Flat;

        public float Reach;

        public bool Wet;
        public bool World;

        public float Skip;

        public Transform Follow;

        public float FadeIn;

        public float Delay;

        public string Owner = "";

        public bool AnyStart;
    }
}
