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
        public static string tooltip { get; set; } = "";
        static string s_nextName = "", s_focused = "";
        internal static void Reset() { color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; matrix = Matrix4x4.identity; }
        internal static void Text(string s) { if (!string.IsNullOrEmpty(s)) HostLoop.GuiTexts.Add(s); }
        internal static bool Clicked(string s) { Text(s); if (!enabled || !HostLoop.TakeClick(s)) return false; changed = true; return true; }
        internal static bool Toggled(bool value, string s) => Clicked(s) ? !value : value;
        internal static int Picked(int selected, string[] texts) { for (int i = 0; i < texts.Length; i++) if (Clicked(texts[i])) selected = i; return selected; }
        internal static int Picked(int selected, GUIContent[] contents) { for (int i = 0; i < contents.Length; i++) if (Clicked(contents[i]?.text)) selected = i; return selected; }
        internal static Rect RunWindow(int id, Rect rect, WindowFunction func, string title) { HostLoop.GuiTexts.Add("[window] " + title); func?.Invoke(id); return rect; }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => RunWindow(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => RunWindow(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => RunWindow(id, clientRect, func, content?.text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => RunWindow(id, clientRect, func, content?.text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => RunWindow(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }
        public static void BringWindowToFront(int windowID) { }

        public static void Label(Rect position, string text) => Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Text(text);
        public static void Label(Rect position, GUIContent content) => Text(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Text(content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Text(text);
        public static void Box(Rect position, string text, GUIStyle style) => Text(text);
        public static void Box(Rect position, GUIContent content) => Text(content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Text(content?.text);
        public static void Box(Rect position, Texture image) { }
        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);
        public static bool Button(Rect position, GUIContent content) => Clicked(content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(content?.text);
        public static bool Button(Rect position, Texture image) => false;
        public static bool Button(Rect position, Texture image, GUIStyle style) => false;
        public static bool RepeatButton(Rect position, string text) => Clicked(text);
        public static bool Toggle(Rect position, bool value, string text) => Toggled(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggled(value, text);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggled(value, content?.text);
        public static string TextField(Rect position, string text) { Text(text); return text; }
        public static string TextField(Rect position, string text, int maxLength) { Text(text); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Text(text); return text; }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { Text(text); return text; }
        public static string TextArea(Rect position, string text) { Text(text); return text; }
        public static string TextArea(Rect position, string text, GUIStyle style) { Text(text); return text; }
        public static string PasswordField(Rect position, string password, char maskChar) => password;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => value;
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;
        public static int Toolbar(Rect position, int selected, string[] texts) => Picked(selected, texts);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Picked(selected, texts);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => Picked(selected, texts);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style) => Picked(selected, texts);

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void BeginGroup(Rect position, string text, GUIStyle style) => Text(text);
        public static void EndGroup() { }
        public static void BeginClip(Rect position) { }
        public static void EndClip() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) => s_nextName = name ?? "";
        public static string GetNameOfFocusedControl() => s_focused;
        public static void FocusControl(string name) => s_focused = name ?? "";
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        static int s_id;
        public static int GetControlID(FocusType focus) => ++s_id;
        public static int GetControlID(int hint, FocusType focus) => ++s_id;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++s_id;
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;
        public static Rect GUIToScreenRect(Rect guiRect) => guiRect;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { var p = new Vector3(pivotPoint.x, pivotPoint.y); GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-p) * GUI.matrix; }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { var p = new Vector3(pivotPoint.x, pivotPoint.y); GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-p) * GUI.matrix; }
        public static void ExitGUI() => throw new ExitGUIException();
    }
    public enum FocusType { Native, Keyboard, Passive }
    public sealed class ExitGUIException : Exception { }
}
