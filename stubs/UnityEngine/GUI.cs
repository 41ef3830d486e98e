/*
 * Stand-in for Unity's immediate-mode GUI. Controls follow IMGUI's rules: every control is called on
 * every event, a Button or Toggle reacts to a left MouseDown inside its rect and uses the event,
 * and nothing is drawn except on Repaint. Drawing here means recording the control and its text in
 * GUI.Painted, which the host program reads as its screen.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        private EventType _type = EventType.Layout;

        /// <summary>O evento que o OnGUI esta tratando; o motor troca a cada chamada.</summary>
        public static Event current { get; set; } = new Event();

        public EventType type
        {
            get => _type;
            set { _type = value; rawType = value; }
        }

        /// <summary>O tipo original, que Use() nao apaga.</summary>
        public EventType rawType { get; private set; } = EventType.Layout;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }

        public void Use() => _type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D? background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
    }

    public sealed class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text) { this.text = text; }

        public string text { get; set; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>O que foi desenhado nos Repaint desde a ultima limpeza, um controle por linha.</summary>
        public static readonly List<(string Control, Rect Position, string Text)> Painted = new();

        public static void Box(Rect position, string text, GUIStyle? style) => Paint("Box", position, text);

        public static void Box(Rect position, GUIContent content, GUIStyle? style) => Paint("Box", position, content.text);

        public static void Label(Rect position, string text, GUIStyle? style) => Paint("Label", position, text);

        public static bool Button(Rect position, string text, GUIStyle? style)
        {
            Paint("Button", position, text);
            return Clicked(position);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Paint("Toggle", position, (value ? "[x]" : "[ ]") + text);
            return Clicked(position) ? !value : value;
        }

        private static bool Clicked(Rect position)
        {
            var e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        private static void Paint(string control, Rect position, string text)
        {
            if (Event.current.type == EventType.Repaint && text.Length > 0)
                Painted.Add((control, position, text));
        }
    }
}
