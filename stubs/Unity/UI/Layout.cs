// Stand-in for Unity's UI layout components (no engine here): they hold their settings; LayoutUtility sums preferred sizes plainly.
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))] public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))] public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    /// <summary>
    /// The fit modes are only held here and the RectTransform is never resized, unlike Unity, where
    /// the fitter sets the size from the layout's min or preferred size.
    /// </summary>
    [RequireComponent(typeof(RectTransform))] public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both rebuild calls do nothing in this stub, unlike Unity, which rebuilds or queues the
        /// layout under the given rect; here LayoutUtility works sizes out afresh on each call.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) { return Preferred(rect, 0); }
        public static float GetPreferredHeight(RectTransform rect) { return Preferred(rect, 1); }
        static float Preferred(RectTransform rect, int axis)
        {
            var le = rect.GetComponent<LayoutElement>();
            float own = le != null ? (axis == 0 ? le.preferredWidth : le.preferredHeight) : -1f;
            if (own >= 0f) return own;
            var g = rect.GetComponent<LayoutGroup>();
            if (g == null)
            {
                var tx = rect.GetComponent<Text>(); var tm = rect.GetComponent<TMPro.TMP_Text>();
                if (tx != null) return axis == 0 ? tx.preferredWidth : tx.preferredHeight;
                if (tm != null) return axis == 0 ? tm.preferredWidth : tm.preferredHeight;
                // A rect with no layout element, group or text gives its own rect size here, where
                // Unity gives 0; the stub also never takes the larger of min and preferred size as
                // Unity does.
                return axis == 0 ? rect.rect.width : rect.rect.height;
            }
            float sum = 0f, max = 0f; int n = 0;
            foreach (Transform t in rect)
            {
                if (!t.gameObject.activeSelf || !(t is RectTransform c) || (c.GetComponent<LayoutElement>()?.ignoreLayout ?? false)) continue;
                float p = Preferred(c, axis); sum += p; max = Mathf.Max(max, p); n++;
            }
            bool along = g is HorizontalLayoutGroup ? axis == 0 : g is VerticalLayoutGroup && axis == 1;
            float pad = axis == 0 ? g.padding.left + g.padding.right : g.padding.top + g.padding.bottom;
            if (g is GridLayoutGroup grid) return pad + GridSize(grid, n, axis);
            return pad + (along ? sum + ((HorizontalOrVerticalLayoutGroup)g).spacing * Mathf.Max(0, n - 1) : max);
        }
        static float GridSize(GridLayoutGroup g, int n, int axis)
        {
            int cols = g.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? g.constraintCount : g.constraint == GridLayoutGroup.Constraint.FixedRowCount ? (n + g.constraintCount - 1) / g.constraintCount : Mathf.Max(1, n);
            int count = axis == 0 ? Mathf.Min(n, Mathf.Max(1, cols)) : (n + Mathf.Max(1, cols) - 1) / Mathf.Max(1, cols);
            float cell = axis == 0 ? g.cellSize.x : g.cellSize.y, gap = axis == 0 ? g.spacing.x : g.spacing.y;
            return count * cell + Mathf.Max(0, count - 1) * gap;
        }
    }
}
