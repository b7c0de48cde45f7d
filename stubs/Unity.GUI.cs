// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI. The host sends one event per
// OnGUI call (Layout, then any input event, then Repaint); controls act on mouse-down, scroll and
// key events, and every control drawn in a Repaint is recorded so the host can list it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public char character { get; set; }
        public static Event current { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public float fixedWidth { get; set; }
        public Font font { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            // The border and padding objects are shared with the source style here, so changing
            // one style's offsets changes both; a Unity style copy has its own offsets.
            border = other.border; padding = other.padding; fixedWidth = other.fixedWidth; font = other.font;
        }
        public static GUIStyle none => new GUIStyle();

        /// <summary>Text size estimated from the character count and font size.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(content.text.Length * size * 0.55f + padding.left + padding.right, size * 1.3f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>One control drawn in a Repaint pass.</summary>
        public record Control(string Kind, Rect Rect, string Text, string Value);

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The controls drawn in the last Repaint pass, in drawing order.</summary>
        public static List<Control> Drawn { get; private set; } = new List<Control>();
        static List<Control> recording = new List<Control>();
        static string nextName, focusedName;

        // --- host side ---
        public static void BeginEvent(Event e) { Event.current = e; if (e.type == EventType.Repaint) recording = new List<Control>(); }
        public static void EndEvent() { if (Event.current?.type == EventType.Repaint) Drawn = recording; }

        static string TakeName(Rect r) { string n = nextName ?? "control@" + r; nextName = null; return n; }
        static void Record(string kind, Rect r, string text, string value)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) recording.Add(new Control(kind, r, text ?? "", value ?? ""));
        }
        static bool Pressed(Rect r)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) { nextName = null; Record("Label", position, text, null); }
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// The button reports a click on mouse-down inside its rect, whereas Unity's GUI.Button
        /// returns true on the mouse-up that follows a press on it.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) { nextName = null; Record("Button", position, text, null); return Pressed(position); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content.text, style);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            nextName = null;
            Record("Toggle", position, text, value ? "on" : "off");
            return Pressed(position) ? !value : value;
        }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            nextName = null;
            Record("Slider", position, null, value.ToString("0.###"));
            Event e = Event.current;
            // The value only jumps to the clicked point on mouse-down and cannot be dragged;
            // Unity's slider also follows the mouse while dragging.
            if (!Pressed(position)) return value;
            float t = Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
            return leftValue + (rightValue - leftValue) * t;
        }
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            string name = TakeName(position);
            Record("TextField", position, null, text);
            Event e = Event.current;
            if (Pressed(position)) { focusedName = name; return text; }
            if (e != null && e.type == EventType.KeyDown && focusedName == name)
            {
                e.Use();
                if (e.character == '\b') return text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                if (e.character != '\0') return text + e.character;
            }
            return text;
        }
        /// <summary>
        /// Nothing is drawn or recorded here, unlike Unity, which draws the texture in Repaint.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => focusedName = name;
        public static string GetNameOfFocusedControl() => focusedName ?? "";
    }
}
