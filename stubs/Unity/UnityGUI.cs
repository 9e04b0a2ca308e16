// Stand-in for Unity's immediate-mode GUI (IMGUI) and its frame loop. Controls are not rendered: GUI.Label,
// GUI.Button and GUI.Box record the text and screen rect they draw during Repaint, and GUI.Button is hit-tested
// against the pending mouse event, so the example host can print and click the plug-in's panel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public int button;
        /// <summary>GUI coordinates: top-left origin.</summary>
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public enum FontStyle { Normal = 0, Bold = 1 }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent(string.Empty);
    }

    public sealed class GUIStyle
    {
        private static readonly Regex Tags = new Regex("<[^>]+>");

        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize;
        public bool richText;
        public FontStyle fontStyle;
        public bool wordWrap;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            padding = other.padding;
            normal.background = other.normal.background;
            normal.textColor = other.normal.textColor;
        }

        private float CharWidth => (fontSize > 0 ? fontSize : 12) * 0.5f;
        private float LineHeight => (fontSize > 0 ? fontSize : 12) * 1.25f;

        private string[] Lines(GUIContent content) =>
            (richText ? Tags.Replace(content?.text ?? "", "") : content?.text ?? "").Split('\n');

        /// <summary>Width of the longest line and height of all lines, from the font size.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            return new Vector2(lines.Max(l => l.Length) * CharWidth, lines.Length * LineHeight);
        }

        /// <summary>Height of the text at that width, each line wrapped when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int rows = 0;
            foreach (var line in Lines(content))
                rows += wordWrap && width > 0 ? Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / width)) : 1;
            return rows * LineHeight;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>One control drawn in the last Repaint, in screen (GUI) coordinates.</summary>
        public readonly struct Drawn
        {
            public readonly string Kind;
            public readonly Rect Rect;
            public readonly string Text;
            public Drawn(string kind, Rect rect, string text) { Kind = kind; Rect = rect; Text = text; }
        }

        /// <summary>What the last frame's Repaint drew, read by the example host.</summary>
        public static readonly List<Drawn> LastFrame = new List<Drawn>();

        private static readonly Stack<(Vector2 Offset, Rect Clip)> ScrollStack = new Stack<(Vector2, Rect)>();
        private static Vector2 _offset;
        private static Rect _clip = new Rect(0f, 0f, Screen.width, Screen.height);

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Record("LABEL", position, text);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("BOX", position, content?.text);

        /// <summary>True for an unused MouseUp inside the rect (and inside any scroll view's visible area).</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("BUTTON", position, text);
            var e = Event.current;
            if (e == null || e.type != EventType.MouseUp) return false;
            if (!ToScreen(position).Contains(e.mousePosition) || !_clip.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        /// <summary>Controls until EndScrollView are placed relative to position, shifted by the scroll. When the view
        /// is taller than position, a 16 px vertical scrollbar on its right takes an unused MouseDown and pages toward it.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            ScrollStack.Push((_offset, _clip));
            var screen = ToScreen(position);
            var e = Event.current;
            if (viewRect.height > position.height && e?.type == EventType.MouseDown
                && new Rect(screen.xMax - 16f, screen.y, 16f, screen.height).Contains(e.mousePosition))
            {
                float thumbY = screen.y + scrollPosition.y / viewRect.height * screen.height;
                float page = e.mousePosition.y < thumbY ? -position.height : position.height;
                scrollPosition.y = Math.Clamp(scrollPosition.y + page, 0f, viewRect.height - position.height);
                e.Use();
            }
            _clip = Intersect(_clip, screen);
            _offset = new Vector2(screen.x - scrollPosition.x, screen.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView() => (_offset, _clip) = ScrollStack.Pop();

        internal static void BeginPass()
        {
            ScrollStack.Clear();
            _offset = Vector2.zero;
            _clip = new Rect(0f, 0f, Screen.width, Screen.height);
            color = Color.white;
        }

        private static Rect ToScreen(Rect r) => new Rect(r.x + _offset.x, r.y + _offset.y, r.width, r.height);

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }

        private static void Record(string kind, Rect position, string text)
        {
            if (Event.current?.type == EventType.Repaint)
                LastFrame.Add(new Drawn(kind, ToScreen(position), text ?? ""));
        }
    }

    /// <summary>
    /// The engine's player loop: each frame advances Time.unscaledTime, calls Update on every live behaviour,
    /// then OnGUI once for Layout, once for the pending mouse event, if any, and once for Repaint.
    /// </summary>
    public static class FrameDriver
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime, Event mouse = null)
        {
            Time.unscaledTime += deltaTime;
            foreach (var b in LiveBehaviours()) Invoke(b, "Update");

            var passes = new List<Event> { new Event { type = EventType.Layout } };
            if (mouse != null) passes.Add(mouse);
            passes.Add(new Event { type = EventType.Repaint });
            foreach (var e in passes)
            {
                if (e.type == EventType.Repaint) GUI.LastFrame.Clear();
                foreach (var b in LiveBehaviours())
                {
                    Event.current = e;
                    GUI.BeginPass();
                    Invoke(b, "OnGUI");
                }
            }
            Event.current = null;
        }

        private static List<Behaviour> LiveBehaviours() =>
            GameObject.Live.ToArray().SelectMany(go => go.Components.ToArray()).OfType<Behaviour>()
                .Where(b => b.isActiveAndEnabled).ToList();

        /// <summary>Calls a behaviour's message method (Awake, Update, OnGUI, OnDestroy) if it has one; an
        /// exception is logged and the loop goes on, as in the engine.</summary>
        internal static void Invoke(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException ex) { Console.WriteLine($"[Error  :Unity] {ex.InnerException}"); }
        }
    }
}
