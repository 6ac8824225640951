// Stand-in for Unity's immediate-mode GUI, input and screen: nothing is drawn and no key or button is ever pressed.
namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { ScaleToFit = 2 }
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }
    public enum KeyCode
    {
        Return = 13, Escape = 27, Space = 32, Minus = 45, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Equals = 61,
        A = 97, B, C, D, E, R = 114, S, T, W = 119, Z = 122,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F5 = 286, RightShift = 303, LeftShift, RightControl, LeftControl
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static float GetAxis(string axisName) => 0;
        public static Vector3 mousePosition => Vector3.zero;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1600 by 900, unlike Unity, which reports the actual window
        /// or display size.
        /// </summary>
        public static int width => 1600;
        public static int height => 900;
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class RectOffset
    {
        public RectOffset() { }
        /// <summary>
        /// The four values are ignored and nothing is stored, unlike Unity's RectOffset, which
        /// keeps them as left, right, top and bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public sealed class GUIStyleState { public Color textColor = new Color(.9f, .9f, .9f); }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            foreach (var f in typeof(GUIStyle).GetFields())
            {
                var v = f.GetValue(other);
                f.SetValue(this, v is GUIStyleState s ? new GUIStyleState { textColor = s.textColor } : v);
            }
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true }, textField = new GUIStyle();
    }

    public static class GUI
    {
        static GUISkin defaultSkin;
        public static GUISkin skin => defaultSkin ??= new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend) { }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Label(string text) { }
        public static bool Button(string text) => false;
        public static string TextField(string text) => text;
        public static string PasswordField(string password, char maskChar) => password;
    }
}
