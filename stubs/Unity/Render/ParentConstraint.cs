// Stand-in for Unity's UnityEngine.Animations.ParentConstraint (no engine here): after each frame's updates it moves its object to follow the weighted first source, with the offsets kept.
using System.Linq;
namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public class ParentConstraint : MonoBehaviour
    {
        // Sources with their offsets; each write replaces the array, so a cloned constraint never shares changes.
        (ConstraintSource src, Vector3 pos, Vector3 rot)[] m_s = new (ConstraintSource, Vector3, Vector3)[0];
        public bool constraintActive { get; set; }
        public bool locked { get; set; }
        public float weight { get; set; } = 1f;
        public int AddSource(ConstraintSource source) { m_s = m_s.Append((source, Vector3.zero, Vector3.zero)).ToArray(); return m_s.Length - 1; }
        public void SetTranslationOffset(int index, Vector3 value) { var a = ((ConstraintSource, Vector3, Vector3)[])m_s.Clone(); a[index].Item2 = value; m_s = a; }
        public void SetRotationOffset(int index, Vector3 value) { var a = ((ConstraintSource, Vector3, Vector3)[])m_s.Clone(); a[index].Item3 = value; m_s = a; }
        void LateUpdate()
        {
            if (!constraintActive || m_s.Length == 0 || m_s[0].src.sourceTransform == null || weight <= 0f) return;
            var s = m_s[0].src.sourceTransform;
            transform.SetPositionAndRotation(s.TransformPoint(m_s[0].pos), s.rotation * Quaternion.Euler(m_s[0].rot));
        }
    }
}
