/*
 * A plain data holder of four public strings and one Vector3, with no logic.
 */
using UnityEngine;

namespace WeldaVex
{
    internal static partial class BodyClips
    {
        internal sealed class Limb
        {
            public string Name;
            public string Upper;
            public string Lower;
            public string End;
            public Vector3 Pole;

            /// <summary>
            /// The strings start null and Pole starts at Vector3.zero.
            /// </summary>
            public Limb()
            {
            }
        }
    }
}
