/*
 * Returns body reference points and radius for a character, catching any exception from the
 * character's own call. Fallbacks chain: Eye uses Head, Head uses Center raised half a unit, and
 * Center uses the transform position raised one unit. A null character yields the zero vector, or
 * a radius of 0.5.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    internal static class Body
    {
        internal static Vector3 Center(Character c)
        {
            if (c == null)
            {
                return Vector3.zero;
            }
            try
            {
                return c.GetCenterPoint();
            }
            catch (Exception)
            {
                return c.transform.position + Vector3.up;
            }
        }

        internal static Vector3 Head(Character c)
        {
            if (c == null)
            {
                return Vector3.zero;
            }
            try
            {
                return c.GetHeadPoint();
            }
            catch (Exception)
            {
                return Center(c) + Vector3.up * 0.5f;
            }
        }

        internal static Vector3 Eye(Character c)
        {
            if (c == null)
            {
                return Vector3.zero;
            }
            try
            {
                return c.GetEyePoint();
            }
            catch (Exception)
            {
                return Head(c);
            }
        }

        /// <summary>
        /// Both a null character and a failed call give the same default radius of 0.5.
        /// </summary>
        internal static float Radius(Character c)
        {
            if (c == null)
            {
                return 0.5f;
            }
            try
            {
                return c.GetRadius();
            }
            catch (Exception)
            {
                return 0.5f;
            }
        }
    }
}
