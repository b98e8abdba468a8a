// Stand-in for Unity's ScrollRect (no engine here): holds its settings and its normalised position; nothing scrolls by itself.
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))] public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        Vector2 m_pos = new Vector2(0f, 1f);
        /// <summary>
        /// This stub only stores the clamped value and moves no content, unlike Unity, which reads
        /// and sets it from the content's place in the viewport.
        /// </summary>
        public Vector2 normalizedPosition { get => m_pos; set { var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y)); if (v == m_pos) return; m_pos = v; onValueChanged.Invoke(v); } }
        public float horizontalNormalizedPosition { get => m_pos.x; set => normalizedPosition = new Vector2(value, m_pos.y); }
        public float verticalNormalizedPosition { get => m_pos.y; set => normalizedPosition = new Vector2(m_pos.x, value); }
        public void StopMovement() { velocity = Vector2.zero; }
    }
}
