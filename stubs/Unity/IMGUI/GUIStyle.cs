// Stand-in for Unity's IMGUI styles and content (no engine here): plain values, nothing is drawn.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; }
    }

    [Serializable]
    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    [Serializable]
    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset(4, 4, 2, 2);
        public RectOffset padding { get; set; } = new RectOffset(2, 2, 1, 1);
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        /// <summary>
        /// The height comes from fontSize alone here: with fontSize 0 it is 13 × 1.2 = 15.6. Unity
        /// takes the line height from the font's metrics.
        /// </summary>
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = CopyR(other.border); margin = CopyR(other.margin); padding = CopyR(other.padding); overflow = CopyR(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background, scaledBackgrounds = s.scaledBackgrounds };
        static RectOffset CopyR(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        /// <summary>
        /// This resolves through GetStyle, so an unknown name gives a fresh style rather than
        /// Unity's error style with a warning.
        /// </summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        /// <summary>
        /// Width is estimated at half a line height per character rather than measured from glyphs
        /// as Unity does. For example, "Hello" with the defaults gives 5 × 15.6 × 0.5 = 39 plus
        /// padding.horizontal, and a height of 15.6 plus padding.vertical.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) { float w = (content?.text?.Length ?? 0) * lineHeight * 0.5f; return new Vector2(w + padding.horizontal, lineHeight + padding.vertical); }
        public float CalcHeight(GUIContent content, float width) { var s = CalcSize(content); float inner = Math.Max(1f, width - padding.horizontal); int lines = wordWrap ? Math.Max(1, (int)Math.Ceiling((s.x - padding.horizontal) / inner)) : 1; return lines * lineHeight + padding.vertical; }
        public override string ToString() => name;
    }

    [Serializable]
    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        /// <summary>
        /// A missing name gives a new style carrying that name here, with no warning, unlike Unity,
        /// which logs a warning and returns the skin's error style.
        /// </summary>
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName };
        public GUIStyle FindStyle(string styleName)
        {
            // Only these five built-in styles and customStyles are searched, so names that Unity's
            // skin holds, such as toggle or textfield, give null here.
            foreach (var s in new[] { box, label, button, window, textArea })
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (var s in customStyles) if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }
}
