// Stand-in for Unity's IMGUI GUI and GUIUtility (no engine here): nothing is drawn; texts go to HostLoop.GuiTexts, buttons fire on HostLoop.Click(text).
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
        internal static void Reset() { color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; matrix = Matrix4x4.identity; }
        internal static void Text(string s) { if (!string.IsNullOrEmpty(s)) HostLoop.GuiTexts.Add(s); }
        internal static bool Clicked(string s) { Text(s); if (!enabled || !HostLoop.TakeClick(s)) return false; changed = true; return true; }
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
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => "";
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { var p = new Vector3(pivotPoint.x, pivotPoint.y); GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-p) * GUI.matrix; }
    }
}
