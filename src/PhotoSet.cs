/*
 * Holds one model's camera and light settings, with defaults for a three-quarter view, and
 * converts them to and from one text line. ToLine writes ten numbers in a fixed order plus trim or
 * full, and Parse reads them back by position.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // Налаштування кадру для фото однієї моделі; зберігаються одним рядком "photo: ...".
    internal sealed class PhotoSet
    {
        /// <summary>
        /// Invariant culture keeps the decimal point a dot both when writing and when parsing.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        internal float Yaw = 200f;
        internal float Pitch = 18f;
        internal float Roll;
        internal float Zoom = 1f;
        internal float PanX, PanY;
        internal float Fov = 25f;
        internal float Light = 1f;
        internal float LightTurn;
        internal float Ambient = 0.45f;
        internal bool Trim = true;

        /// <summary>
        /// Every field is a float or bool, so the shallow copy is fully independent of the
        /// original.
        /// </summary>
        internal PhotoSet Clone() { return (PhotoSet)MemberwiseClone(); }

        /// <summary>
        /// Writes up to three decimals without trailing zeros: 200 gives "200", and 0.45 gives
        /// "0.45".
        /// </summary>
        static string F(float v) { return v.ToString("0.###", C); }

        internal string ToLine()
        {
            // The defaults produce "photo: 200 18 0 1 0 0 25 1 0 0.45 trim".
            return "photo: " + F(Yaw) + " " + F(Pitch) + " " + F(Roll) + " " + F(Zoom) + " " + F(PanX) + " " + F(PanY)
                + " " + F(Fov) + " " + F(Light) + " " + F(LightTurn) + " " + F(Ambient) + " " + (Trim ? "trim" : "full");
        }

        internal static PhotoSet Parse(string text)
        {
            var s = new PhotoSet();
            if (string.IsNullOrEmpty(text)) return s;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Each "photo:" line is applied in turn, starting from the values earlier lines
                // left. A later line wins for the fields it lists, and missing trailing numbers
                // keep earlier values.
                if (!line.StartsWith("photo:")) continue;
                string[] parts = line.Substring(6).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                float[] v = { s.Yaw, s.Pitch, s.Roll, s.Zoom, s.PanX, s.PanY, s.Fov, s.Light, s.LightTurn, s.Ambient };
                for (int i = 0; i < parts.Length && i < v.Length; i++)
                    float.TryParse(parts[i], NumberStyles.Float, C, out v[i]);
                s.Yaw = v[0];
                s.Pitch = v[1];
                s.Roll = v[2];
                // Zoom is floored at 0.05 whatever the text says.
                s.Zoom = Mathf.Max(0.05f, v[3]);
                s.PanX = v[4];
                s.PanY = v[5];
                s.Fov = v[6];
                s.Light = v[7];
                s.LightTurn = v[8];
                s.Ambient = v[9];
                // Trim changes only when an eleventh token exists, and any word but "full" means
                // trim.
                if (parts.Length > 10) s.Trim = parts[10] != "full";
            }
            return s;
        }
    }
}
