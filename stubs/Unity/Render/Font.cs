// Stand-in for Unity's Font (no engine here): a name and the file it was made from; no glyphs.
namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public bool dynamic => true;
    }
}
