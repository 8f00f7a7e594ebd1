// Stand-in for Unity's immediate-mode GUI, Screen and ColorUtility (not Unity's code): drawing calls are recorded in GUI.Calls for a run to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Settable and starts at 1920 by 1080 in this stub. In Unity these are read-only and give
        /// the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) { Color32 c = color; return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2"); }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public Event() { }
        public Event(EventType type) { this.type = type; }
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none => new();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
        }
        public static GUIStyle none => new();
    }

    public static class GUIUtility
    {
        public static Matrix4x4 GUIMatrix { get; set; } = Matrix4x4.identity;
    }

    public static class GUI
    {
        // One recorded drawing call: its kind ("DrawTexture", "Box", "Label"...), where, with what colour, text and texture.
        public readonly struct Call
        {
            public readonly string kind;
            public readonly Rect rect;
            public readonly Color color;
            public readonly string text;
            public readonly Texture texture;
            public readonly int frame;
            public Call(string kind, Rect rect, Color color, string text, Texture texture)
            { this.kind = kind; this.rect = rect; this.color = color; this.text = text; this.texture = texture; frame = Time.frameCount; }
            public override string ToString() => kind + " " + rect + " " + color + (text != null ? " \"" + text + "\"" : "");
        }

        public static readonly List<Call> Calls = new();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get => GUIUtility.GUIMatrix; set => GUIUtility.GUIMatrix = value; }

        static void Record(string kind, Rect rect, string text = null, Texture texture = null) => Calls.Add(new Call(kind, rect, color, text, texture));

        public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, null, image);
        /// <summary>
        /// Scale mode and alpha blending are ignored here, while Unity draws by them.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record("DrawTexture", position, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("DrawTexture", position, null, image);
        public static void Box(Rect position, string text) => Record("Box", position, text);
        /// <summary>
        /// The style is ignored here and in the Label overloads, unlike Unity, which draws with it.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);
        public static void Label(Rect position, string text) => Record("Label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Label(Rect position, GUIContent content) => Record("Label", position, content?.text, content?.image);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content?.text, content?.image);
        /// <summary>
        /// This always returns false and only records the call, unlike Unity, which returns true
        /// when the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) { Record("Button", position, text); return false; }
    }
}
