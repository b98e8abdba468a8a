// Stand-in for TextMesh Pro (no engine here): text components hold their values; sizes and text info are estimated plainly from the text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight, CaplineLeft, Capline }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public struct TMP_CharacterInfo { public char character; public int index; public int stringLength; }
    public struct TMP_LineInfo { public float baseline; }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public struct TMP_FontWeightPair { public TMP_FontAsset italicTypeface; }

    public class TMP_FontAsset : ScriptableObject
    {
        int m_MaterialHashCode, m_HashCode;
        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 72, lineHeight = 86f, ascentLine = 68f };
        public Material material { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public TMP_FontWeightPair[] fontWeightTable { get; set; } = new TMP_FontWeightPair[10];
        /// <summary>
        /// Any non-control character counts as present here, unlike TextMesh Pro, which looks the
        /// character up in the font's table and, when asked, in its fallbacks.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks) { return !char.IsControl(character); }
        /// <summary>
        /// This stub only checks that the file exists and makes an asset with face metrics scaled
        /// from samplingPointSize; it builds no glyph atlas and ignores the face index, padding,
        /// render mode and atlas size.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!System.IO.File.Exists(fontFilePath)) return null;
            var f = CreateInstance<TMP_FontAsset>();
            f.faceInfo = new FaceInfo { pointSize = samplingPointSize, lineHeight = samplingPointSize * 1.2f, ascentLine = samplingPointSize * 0.95f };
            f.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return f;
        }
    }

    public static class ShaderUtilities
    {
        static Shader k_ShaderRef_MobileSDF;
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly string Keyword_Underlay = "UNDERLAY_ON";
    }

    public static class MaterialReferenceManager
    {
        static readonly Dictionary<int, TMP_FontAsset> s_fonts = new Dictionary<int, TMP_FontAsset>();
        public static void AddFontAsset(TMP_FontAsset fontAsset) { s_fonts[fontAsset.GetInstanceID()] = fontAsset; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        TMP_TextInfo m_info;
        public virtual string text { get => m_text; set { UiLog.Set(this, ref m_text, value ?? ""); m_info = null; } }
        public void SetText(string sourceText) { text = sourceText; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public bool extraPadding { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetPreferredValues() { return GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity); }
        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity); }
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float cw = 0.5f * fontSize + characterSpacing * 0.01f * fontSize, w = 0f; int lines = 0;
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            foreach (var line in Plain(text).Split('\n'))
            {
                float lw = line.Length * cw;
                int n = wrap && width > 0f && lw > width ? Mathf.CeilToInt(lw / width) : 1;
                lines += n; w = Mathf.Max(w, n > 1 ? width : lw);
            }
            return new Vector2(w, string.IsNullOrEmpty(text) ? 0f : lines * fontSize * 1.2f);
        }
        public Bounds textBounds { get { var s = GetPreferredValues(); return new Bounds(Vector3.zero, new Vector3(s.x, s.y, 0f)); } }
        public TMP_TextInfo textInfo => m_info ?? (m_info = Build());
        public void ForceMeshUpdate() { m_info = Build(); }
        string Plain(string s) { return richText ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? ""; }
        /// <summary>
        /// Text info here has one entry per character left after tags are skipped and a new line
        /// only at each '\n', with no wrapping, unlike TextMesh Pro, which fills it from its
        /// laid-out mesh.
        /// </summary>
        TMP_TextInfo Build()
        {
            var chars = new List<TMP_CharacterInfo>(); var lines = new List<TMP_LineInfo>(); if (m_text.Length > 0) lines.Add(Line(0));
            for (int i = 0; i < m_text.Length; i++)
            {
                if (richText && m_text[i] == '<' && m_text.IndexOf('>', i) is int e && e > i) { i = e; continue; }
                chars.Add(new TMP_CharacterInfo { character = m_text[i], index = i, stringLength = 1 });
                if (m_text[i] == '\n') lines.Add(Line(lines.Count));
            }
            return new TMP_TextInfo { characterCount = chars.Count, characterInfo = chars.ToArray(), lineCount = lines.Count, lineInfo = lines.ToArray() };
        }
        TMP_LineInfo Line(int n) { return new TMP_LineInfo { baseline = -n * fontSize * 1.2f - fontSize * 0.95f }; }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string m_text = "";
        public string text { get => m_text; set { if (SetTextWithoutNotify(value)) onValueChanged.Invoke(m_text); } }
        public bool SetTextWithoutNotify(string input)
        {
            input = input ?? "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == m_text) return false;
            m_text = input; if (textComponent != null) textComponent.text = input;
            return true;
        }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool richText { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public int caretWidth { get; set; } = 1;
        public float pointSize { get => textComponent != null ? textComponent.fontSize : 0f; set { if (textComponent != null) textComponent.fontSize = value; } }
        int m_caret;
        public int stringPosition { get => m_caret; set => m_caret = Mathf.Clamp(value, 0, m_text.Length); }
        public bool isFocused { get; private set; }
        public void ActivateInputField() { isFocused = true; }
        /// <summary>
        /// shift is ignored and no selection is made, unlike TextMesh Pro, where shift extends the
        /// selection to the end.
        /// </summary>
        public void MoveTextEnd(bool shift) { m_caret = m_text.Length; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo { public float pointSize; public float lineHeight; public float ascentLine; }
}
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDF, SDFAA }
}
