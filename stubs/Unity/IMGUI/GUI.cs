// Stand-in for Unity's IMGUI GUI and GUIUtility (no engine here): nothing is drawn; texts go to HostLoop.GuiTexts, buttons fire on HostLoop.Click(text) (a disabled one does not),
// a text field takes the keyboard focus when its label (the text just before it) or its own text is clicked, and the host's typed text goes into the focused one.
using System;
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        static string s_lastText, s_nextName, s_focus, s_focusName;
        static int s_focusSeen = -1;
        internal static void Reset() { color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; matrix = Matrix4x4.identity; s_lastText = null; }
        internal static void Text(string s) { if (!string.IsNullOrEmpty(s)) HostLoop.GuiTexts.Add(s); s_lastText = s; }
        static bool Layout => Event.current != null && Event.current.type == EventType.Layout;
        // A button fires on its click, never in the layout pass; a click elsewhere takes the focus off the text fields.
        internal static bool Clicked(string s) { Text(s); if (Layout || !HostLoop.TakeClick(enabled, s, FirstLine(s))) return false; changed = true; s_focus = null; return true; }
        // A button of several lines is clicked by its first line, as read without its rich-text tags.
        static string FirstLine(string s) { var plain = UI.UiLog.Plain(s); int n = plain.IndexOf('\n'); return n > 0 && n < plain.Length - 1 ? plain.Substring(0, n) : null; }
        internal static bool FieldFocused => s_focus != null && s_focusSeen >= Time.frameCount - 1;
        // A text field, known by the text just before it: clicked, it takes the focus; focused, it takes what the host typed.
        internal static string Field(string text, int maxLength)
        {
            string label = s_lastText == null ? "" : UI.UiLog.Plain(s_lastText).Trim(), name = s_nextName;
            s_nextName = null;
            text = text ?? "";
            if (!Layout && HostLoop.TakeClick(enabled, label.Length > 0 ? label : null, text.Length > 0 ? text : null)) s_focus = label;
            if (s_focus == label && !Layout)
            {
                s_focusSeen = Time.frameCount; s_focusName = name ?? "";
                var typed = HostLoop.TakeTyped();
                if (typed != null) { text += typed; changed = true; }
            }
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            if (text.Length > 0) HostLoop.GuiTexts.Add(text);
            s_lastText = text;
            return text;
        }
        internal static bool Toggled(bool value, string s) => Clicked(s) ? !value : value;
        internal static int Picked(int selected, string[] texts) { for (int i = 0; i < texts.Length; i++) if (Clicked(texts[i])) selected = i; return selected; }
        internal static Rect RunWindow(int id, Rect rect, WindowFunction func, string title) { HostLoop.GuiTexts.Add("[window] " + title); func?.Invoke(id); return rect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => RunWindow(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        public static void Label(Rect position, string text) => Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Text(text);
        public static void Label(Rect position, GUIContent content) => Text(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Text(content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Text(text);
        public static void Box(Rect position, string text, GUIStyle style) => Text(text);
        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void SetNextControlName(string name) { s_nextName = name; }
        public static string GetNameOfFocusedControl() => FieldFocused ? s_focusName : "";
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { var p = new Vector3(pivotPoint.x, pivotPoint.y); GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-p) * GUI.matrix; }
    }
}
