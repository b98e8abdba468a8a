// Stand-in for Unity's TextMesh (no engine here): only the component kind, which the mod looks for; nothing is drawn.
namespace UnityEngine
{
    public class TextMesh : Component { }
}
