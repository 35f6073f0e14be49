// Stand-in for the Unity engine API: IMGUI draws nothing; each frame it records the text of every label, box and
// button drawn (GUI.DrawnText, which the host prints), and GUI.Button returns true when the host clicks it by its text.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Font : Object
    {
        public Font() { }
    }

    public class GUIContent
    {
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();

        /// <summary>
        /// Text sizes are estimated from character counts rather than measured from font glyphs as
        /// in Unity: 10 characters at font size 20 give 10 × 12 = 120 wide and 24 tall, plus
        /// padding.
        /// </summary>
        private float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        private float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.6f;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Mathf.Max(longest, line.Length);
            }

            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Mathf.Max(1f, width - padding.horizontal);
            int rows = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
            {
                rows += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(line.Length * CharWidth / inner)) : 1;
            }

            return rows * LineHeight + padding.vertical;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = Color.white }, padding = new RectOffset(6, 6, 3, 3) };
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; } = EventType.Repaint;
        internal Vector2 screenPosition;
        public int button { get; set; }
        public void Use() => type = EventType.Used;

        // In GUI space: the top-left screen point through the inverse of the GUI.matrix in force, less the group offset.
        public Vector2 mousePosition
        {
            get
            {
                Matrix4x4 m = GUI.matrix;
                float x = screenPosition.x - m.m03;
                float y = screenPosition.y - m.m13;
                float det = m.m00 * m.m11 - m.m01 * m.m10;
                return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det) - GUI.groupOffset;
            }
        }
    }

    public static class GUIUtility
    {
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint + GUI.groupOffset);
    }

    public static class GUI
    {
        private static readonly List<string> Drawn = new List<string>();
        private static readonly Stack<Vector2> Groups = new Stack<Vector2>();
        internal static string pendingClick;
        internal static Vector2 groupOffset;

        public static IReadOnlyList<string> DrawnText => Drawn;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static void BeginFrame()
        {
            Drawn.Clear();
            Groups.Clear();
            groupOffset = Vector2.zero;
            matrix = Matrix4x4.identity;
            color = Color.white;
            bool mouseDown = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1);
            // The only event types made here are MouseDown and Repaint, with no Layout event,
            // which Unity sends ahead of other events.
            Event.current = new Event
            {
                type = mouseDown ? EventType.MouseDown : EventType.Repaint,
                button = Input.GetMouseButtonDown(1) && !Input.GetMouseButtonDown(0) ? 1 : 0,
                screenPosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)
            };
        }

        private static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                Drawn.Add(text);
            }
        }

        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Box(Rect position, string text) => Record(text);
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>
        /// The rectangle and style are ignored: any enabled button whose trimmed text equals the
        /// pending click, or whose text contains it, returns true, and the first such button clears
        /// the click. Unity instead checks the mouse against the rectangle.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            string text = content?.text ?? "";
            Record("[" + text + "]");
            if (pendingClick == null || !enabled || (text.Trim() != pendingClick && !text.Contains(pendingClick)))
            {
                return false;
            }

            pendingClick = null;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        /// <summary>
        /// Groups here only shift later coordinates, while Unity's BeginGroup also clips what is
        /// drawn inside it to the rectangle.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
            Groups.Push(groupOffset);
            groupOffset += position.position;
        }

        public static void EndGroup()
        {
            groupOffset = Groups.Count > 0 ? Groups.Pop() : Vector2.zero;
        }
    }
}
