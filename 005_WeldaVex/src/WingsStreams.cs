using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // One object of a wing model: a piece of the mesh placed by hand.
    internal class WsPart
    {
        internal string Src = "";                         // plane file, or @seat
        internal Vector3 Pos, Rot;                        // rotation in degrees
        internal Vector3 Scale = Vector3.one;
        internal bool Tinted;                             // paint the part a fixed colour
        internal Color Tint = Color.white;
        internal string Mat = "";
        internal bool Glow;
        internal Color GlowColor = new Color(1f, 0.55f, 0.2f);
        internal float GlowPower = 1f;
        internal bool Fx;

        /// <summary>
        /// A key that is equal for parts with the same look: tint only if Tinted, glow only if
        /// Glow. Invariant culture keeps the glow number the same across locales.
        /// </summary>
        internal string LookKey()
            => (Tinted ? ColorUtility.ToHtmlStringRGBA(Tint) : "") + "|" + Mat
               + "|" + (Glow ? ColorUtility.ToHtmlStringRGB(GlowColor) + GlowPower.ToString("0.###", CultureInfo.InvariantCulture) : "");

        /// <summary>
        /// A field-by-field copy. The fields are values or strings, so edits to the clone do not
        /// change the source.
        /// </summary>
        internal WsPart Clone() => new WsPart
        {
            Src = Src, Pos = Pos, Rot = Rot, Scale = Scale, Tinted = Tinted, Tint = Tint,
            Mat = Mat, Glow = Glow, GlowColor = GlowColor, GlowPower = GlowPower, Fx = Fx
        };
    }

    // A wing model: a file of objects that ride on the bird's wings, with the way
    // it is worn.
    internal class WsModel
    {
        internal string Name = "";
        internal string Note = "";
        internal string File = "";                        // its file in the data folder
        internal float PerDay;                            // daily cost per bird (0 = nothing)
        internal int Stack;                               // how many copies the chest carries
        internal float Weight;
        internal List<WsPart> Parts = new List<WsPart>();
        internal string Use = "";
        internal string Id = "";
        internal string Cost = "";
        internal string Station = "";
        internal string Slot = "";
        internal string Replaces = "";
        internal string Follow = "";
        internal string Ready = "";
        internal string Mount = "";                       // "" on the shoulder, "wall" = a room decoration
        /// <summary>
        /// Both arrays have a fixed length of 11.
        /// </summary>
        internal float[] Pose = new float[11];
        internal float[] Stand = new float[11];

        internal bool Wall => Mount == "wall";

        internal int Seats
        {
            get
            {
                int n = 0;
                foreach (WsPart p in Parts) if (p.Src == "@seat") n++;
                return n;
            }
        }
    }
}
