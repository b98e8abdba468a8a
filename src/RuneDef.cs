/*
 * Plain data record pairing a rune's id, glyph and name with its WearKind.
 */
using UnityEngine;

namespace WeldaVex
{
    internal sealed class RuneDef
    {
        public string Id, Glyph, Name;
        public WearKind Kind;
        internal RuneDef(string id, string glyph, string name, WearKind kind)
        { Id = id; Glyph = glyph; Name = name; Kind = kind; }
    }
}
