// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, Event) and for the player loop that
// drives behaviours: a plain host that lets the plug-in's code run. It is not Unity. Nothing is
// drawn: each frame records what GUI was asked to draw, in screen pixels, so a host can read it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        /// <summary>The mouse in the GUI's own space: through GUI.matrix and the open scroll views.</summary>
        public Vector2 mousePosition => GUI.ToLocal(StandIn.Mouse);
        public void Use() => type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
            fontStyle = other.fontStyle; alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
        }

        private static readonly Regex Tags = new Regex("<[^>]+>");

        /// <summary>A plain estimate: each character half the font size wide, lines 1.3 times its height.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 14f;
            var lines = (richText ? Tags.Replace(content.text ?? "", "") : content.text ?? "").Split('\n');
            float perLine = Math.Max(1f, (float)Math.Floor((width - padding.horizontal) / (size * 0.5f)));
            int count = lines.Sum(l => wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1);
            return count * size * 1.3f + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // The open scroll views, innermost last: each view's rect in its parent's space, its
        // scroll position, and its visible area in screen pixels.
        private static readonly List<(Rect view, Vector2 scroll, Rect clip)> scrolls = new List<(Rect, Vector2, Rect)>();

        internal static Vector2 ToScreen(Vector2 p)
        {
            for (int i = scrolls.Count - 1; i >= 0; i--) p = p - scrolls[i].scroll + scrolls[i].view.position;
            var s = matrix.MultiplyPoint3x4(p);
            return new Vector2(s.x, s.y);
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            var p = matrix.InversePoint(screen);
            foreach (var s in scrolls) p = p - s.view.position + s.scroll;
            return p;
        }

        internal static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.position), b = ToScreen(r.position + r.size);
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        private static void Record(string kind, Rect position, string text, Texture texture = null)
        {
            if (Event.current.type == EventType.Repaint)
                StandIn.Drawn.Add(new StandIn.Drawing(kind, ToScreen(position), text, texture));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", position, content.text);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True in the frame's click pass when the click is on it and inside every open scroll view.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("button", position, content.text);
            var e = Event.current;
            if (e.type != EventType.MouseDown || !position.Contains(e.mousePosition)
                || scrolls.Any(s => !s.clip.Contains(StandIn.Mouse))) return false;
            e.Use();
            return true;
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
            => Record("texture", position, (image as RenderTexture)?.Content ?? image?.name, image);

        /// <summary>The scroll position stays as given, kept inside the content.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            scrolls.Add((position, scrollPosition, ToScreen(position)));
            return scrollPosition;
        }

        public static void EndScrollView() => scrolls.RemoveAt(scrolls.Count - 1);

        internal static void Reset()
        {
            matrix = Matrix4x4.identity;
            scrolls.Clear();
        }
    }

    /// <summary>
    /// Stand-in only: the player loop and input that Unity would run. A host calls RunFrame, and
    /// may place the mouse, a click or a key for the next frame first.
    /// </summary>
    public static class StandIn
    {
        public const float FrameSeconds = 0.1f;

        public sealed class Drawing
        {
            public readonly string Kind, Text;
            public readonly Rect Rect;
            public readonly Texture Texture;
            public Drawing(string kind, Rect rect, string text, Texture texture) { Kind = kind; Rect = rect; Text = text; Texture = texture; }
            public override string ToString() => $"{Kind} {Rect} {Text}";
        }

        /// <summary>What GUI drew in the last frame's repaint pass, in screen pixels.</summary>
        public static readonly List<Drawing> Drawn = new List<Drawing>();
        /// <summary>The mouse in screen pixels, y down from the top, as GUI has it.</summary>
        public static Vector2 Mouse { get; set; } = new Vector2(-1, -1);

        private static KeyCode nextKey, key;
        private static bool nextClick;

        public static void PressKey(KeyCode k) => nextKey = k;

        public static void Click(Vector2 at)
        {
            Mouse = at;
            nextClick = true;
        }

        internal static bool IsKeyDown(KeyCode k) => k != KeyCode.None && key == k;

        /// <summary>Each active behaviour's Update, then its OnGUI in a layout, a click (when one was placed) and a repaint pass.</summary>
        public static void RunFrame()
        {
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds; Time.unscaledTime += FrameSeconds; Time.realtimeSinceStartup += FrameSeconds;
            key = nextKey; nextKey = KeyCode.None;
            bool click = nextClick; nextClick = false;
            MonoBehaviour[] running = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
            foreach (var b in running) Messages.Send(b, "Update");
            Drawn.Clear();
            var passes = click ? new[] { EventType.Layout, EventType.MouseDown, EventType.Repaint } : new[] { EventType.Layout, EventType.Repaint };
            foreach (var pass in passes)
                foreach (var b in running.Where(b => !b.destroyed))
                {
                    GUI.Reset();
                    Event.current = new Event { type = pass };
                    Messages.Send(b, "OnGUI");
                }
            Event.current = new Event { type = EventType.Layout };
            key = KeyCode.None;
        }
    }
}
