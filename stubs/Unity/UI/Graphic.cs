// Stand-in for Unity's UI graphics (no engine here): Graphic, MaskableGraphic, Image, RawImage, Text hold their values; nothing is drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    public static class UiLog
    {
        public static event Action<Component, string> OnText;
        public static void Shown(Component c, string text) { OnText?.Invoke(c, text); }
        internal static void Set(Component c, ref string field, string value)
        {
            if (value == field) return;
            field = value;
            if (!string.IsNullOrEmpty(value) && c.gameObject.activeInHierarchy) Shown(c, value);
            else if (string.IsNullOrEmpty(value)) Unseen.Remove(c); else Unseen.Add(c);
        }
        internal static readonly System.Collections.Generic.HashSet<Component> Unseen = new System.Collections.Generic.HashSet<Component>();
        internal static string Plain(string s) { return Regex.Replace(s ?? "", "<[^>]*>", ""); }
        internal static float Width(string s, float size) { float w = 0f; foreach (var line in Plain(s).Split('\n')) w = Math.Max(w, line.Length * 0.5f * size); return w; }
        internal static float Height(string s, float size) { return string.IsNullOrEmpty(s) ? 0f : Plain(s).Split('\n').Length * size * 1.2f; }
    }

    [RequireComponent(typeof(RectTransform))] public abstract class Graphic : UIBehaviour
    {
        // A text set while hidden shows when its object does.
        void OnEnable() { if (UiLog.Unseen.Remove(this)) UiLog.Shown(this, (this as Text)?.text ?? (this as TMPro.TMP_Text)?.text); }
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual void SetVerticesDirty() { }
        /// <summary>
        /// The colour is applied at once and duration is ignored, whereas Unity fades it in over
        /// time; CrossFadeAlpha below does the same.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a); }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_fill; set => m_fill = Mathf.Clamp01(value); }
        float m_fill = 1f;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => sprite != null ? sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public class Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => UiLog.Set(this, ref m_text, value ?? ""); }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// This is an estimate of half the font size per character of the longest line, with tags
        /// stripped, whereas Unity measures the font's glyphs.
        /// </summary>
        public virtual float preferredWidth => UiLog.Width(m_text, fontSize);
        public virtual float preferredHeight => UiLog.Height(m_text, fontSize);
    }
}
