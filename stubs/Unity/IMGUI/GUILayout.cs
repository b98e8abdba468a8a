// Stand-in for Unity's IMGUI GUILayout (no engine here): the same as GUI without rectangles; layout options are kept but unused; text fields as GUI's.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly string m_kind; internal readonly object m_value;
        internal GUILayoutOption(string kind, object value) { m_kind = kind; m_value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
        /// <summary>
        /// The style and layout options are dropped here. Unity lays the window out and sizes it to
        /// its contents.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.RunWindow(id, screenRect, func, text);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Text(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(content?.text);
        /// <summary>
        /// The image is dropped and nothing is passed on to GUI, whereas Unity lays out and draws
        /// it.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Box(Texture image, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Clicked(content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(content?.text);
        /// <summary>
        /// An image button always returns false here, unlike Unity, which returns true on the frame
        /// it is clicked.
        /// </summary>
        public static bool Button(Texture image, params GUILayoutOption[] options) => false;
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => false;
        /// <summary>
        /// This is handled exactly like Button here. Unity returns true on every frame while the
        /// button is held down, not only on the click.
        /// </summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggled(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggled(value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.Field(text, -1);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text, -1);
        /// <summary>
        /// The value always comes back unchanged here, since nothing can drag it. Unity returns the
        /// slider's current value.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Picked(selected, texts);
        /// <summary>
        /// xCount is ignored, so no grid shape reaches GUI.Picked.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GUI.Picked(selected, texts);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// The layout groups do nothing, so Begin and End calls that don't pair up pass silently
        /// here, whereas Unity reports an error.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position always comes back as given here. Unity returns the position after
        /// the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
    public static class GUILayoutUtility
    {
        /// <summary>
        /// This always gives an empty Rect here, unlike Unity, which gives the rect of the last
        /// control laid out.
        /// </summary>
        public static Rect GetLastRect() => new Rect();
        /// <summary>
        /// No space is reserved, and the rect always sits at 0,0 here. Unity places the rect in the
        /// current layout group and returns that placed rect.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}
