// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event, GUIUtility, TouchScreenKeyboard) and the player's OnGUI host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Used = 12 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Clip = 1 }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { ScaleToFit = 2 }
    public enum TouchScreenKeyboardType { Default, ASCIICapable }

    public class GUIContent
    {
        internal readonly string text, tooltip;
        public GUIContent(string text) : this(text, null) { }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class RectOffset
    {
        internal readonly int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }

    public class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; clipping = other.clipping; fontSize = other.fontSize; fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor }; padding = other.padding; wordWrap = other.wordWrap;
        }
        public static GUIStyle none { get; } = new GUIStyle();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public bool wordWrap { get; set; }

        /// <summary>
        /// Estimates size from character count (0.55 of the font size per character, 1.3 per line,
        /// font size 13 when fontSize is 0) and ignores wordWrap, whereas Unity measures the glyphs
        /// of the style's font; "Hi" at fontSize 20 with no padding gives 22 by 26.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(lines.Max(l => l.Length) * size * 0.55f + padding.left + padding.right, lines.Length * size * 1.3f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        internal GUISkin() { }
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public class Event
    {
        internal Vector2 screen;
        internal Event() { }
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public Vector2 mousePosition => GUIHost.ToLocal(screen);
    }

    public class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float r = angle * MathF.PI / 180f, c = MathF.Cos(r), s = MathF.Sin(r);
            var m = Matrix4x4.identity;
            m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c;
            m.m03 = pivotPoint.x - c * pivotPoint.x + s * pivotPoint.y;
            m.m13 = pivotPoint.y - s * pivotPoint.x - c * pivotPoint.y;
            GUI.matrix = m * GUI.matrix;
        }
    }

    public class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// These DrawTexture calls draw and record nothing, unlike Unity, which draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style is ignored and nothing is drawn; only during the Repaint pass are the label's
        /// text and screen rectangle recorded.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIHost.Record("label", content, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIHost.Button(position, content);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => GUIHost.TextField(position, text, maxLength);
    }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled }
        static TouchScreenKeyboard open;
        int limit;
        public static bool isSupported => InputState.TouchEnabled;
        public bool active { get => open == this; set => open = value ? this : open == this ? null : open; }
        public Status status { get; private set; }
        public string text { get; private set; }

        /// <summary>
        /// The keyboard type and display flags are ignored and no keyboard appears; text comes only
        /// from the player's typed input, which sets status to Done at once, whereas Unity's
        /// keyboard stays Visible until the user finishes.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure, bool alert, string textPlaceholder, int characterLimit)
            => open = new TouchScreenKeyboard { text = text ?? "", limit = characterLimit };

        internal static void Take(ref string typed)
        {
            if (open == null || typed == null) return;
            string t = open.text + typed;
            open.text = open.limit > 0 && t.Length > open.limit ? t[..open.limit] : t;
            open.status = Status.Done;
            typed = null;
        }
    }

    internal record GUIEntry(string Kind, string Text, string Tooltip, Rect Rect);

    internal static class GUIHost
    {
        static readonly List<GUIEntry> screen = new();
        static readonly Queue<Vector2> clicks = new();
        static string typed;
        static int owner, next, hot = -1, focus = -1;
        const EventType KeyDown = (EventType)4;

        internal static IReadOnlyList<GUIEntry> Screen => screen;
        internal static void QueueClick(Vector2 guiPoint) => clicks.Enqueue(guiPoint);
        internal static void Type(string text) => typed += text;

        internal static void Frame(IReadOnlyList<MonoBehaviour> guiBehaviours)
        {
            TouchScreenKeyboard.Take(ref typed);
            // Only one queued click is handled per frame, as a MouseDown pass then a MouseUp pass
            // at the same point, unlike Unity, which sends OnGUI every input event as it arrives.
            if (clicks.Count > 0)
            {
                Vector2 p = clicks.Dequeue();
                focus = -1;
                Pass(guiBehaviours, EventType.MouseDown, p);
                Pass(guiBehaviours, EventType.MouseUp, p);
                hot = -1;
            }
            // Typing is its own event pass (Unity's KeyDown), so the focused field is met in the same control order as the click.
            if (typed != null) Pass(guiBehaviours, KeyDown, new Vector2(-1, -1));
            screen.Clear();
            Vector2 m = InputState.MousePosition;
            Pass(guiBehaviours, EventType.Repaint, new Vector2(m.x, UnityEngine.Screen.height - m.y));
            typed = null;
        }

        static void Pass(IReadOnlyList<MonoBehaviour> list, EventType type, Vector2 point)
        {
            Event.current = new Event { type = type, screen = point };
            for (owner = 0; owner < list.Count; owner++)
            {
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                next = 0;
                list[owner].Invoke("OnGUI");
            }
        }

        static int Id() => owner << 16 | next++;
        static bool Hit(Rect r) => r.Contains(Event.current.mousePosition);

        static Vector2 Apply(Vector2 p)
        {
            Vector3 v = GUI.matrix.MultiplyPoint3x4(p);
            return new Vector2(v.x, v.y);
        }

        internal static Vector2 ToLocal(Vector2 s)
        {
            Vector2 o = Apply(Vector2.zero), x = Apply(new Vector2(1, 0)) - o, y = Apply(new Vector2(0, 1)) - o, d = s - o;
            float det = x.x * y.y - x.y * y.x;
            return new Vector2((d.x * y.y - d.y * y.x) / det, (x.x * d.y - x.y * d.x) / det);
        }

        internal static void Record(string kind, GUIContent content, Rect r)
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2[] c = { Apply(new Vector2(r.xMin, r.yMin)), Apply(new Vector2(r.xMax, r.yMin)), Apply(new Vector2(r.xMin, r.yMax)), Apply(new Vector2(r.xMax, r.yMax)) };
            float x0 = c.Min(p => p.x), y0 = c.Min(p => p.y);
            screen.Add(new GUIEntry(kind, content.text, content.tooltip, new Rect(x0, y0, c.Max(p => p.x) - x0, c.Max(p => p.y) - y0)));
        }

        internal static bool Button(Rect r, GUIContent content)
        {
            int id = Id();
            Event e = Event.current;
            Record("button", content, r);
            if (e.type == EventType.MouseDown && Hit(r)) { hot = id; e.type = EventType.Used; }
            else if (e.type == EventType.MouseUp && hot == id && Hit(r)) { e.type = EventType.Used; return true; }
            return false;
        }

        internal static string TextField(Rect r, string text, int maxLength)
        {
            int id = Id();
            Event e = Event.current;
            if (e.type == EventType.MouseDown && Hit(r)) { focus = id; e.type = EventType.Used; }
            if (focus == id && typed != null && e.type == KeyDown) { text += typed; typed = null; e.type = EventType.Used; }
            if (maxLength >= 0 && text.Length > maxLength) text = text[..maxLength];
            Record("field", new GUIContent(text), r);
            return text;
        }
    }
}
