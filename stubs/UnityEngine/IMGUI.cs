// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event),
// written from what the game calls. Nothing is rendered: each Repaint records the texts drawn with
// their rects on screen (UnityStandIn.Engine.Texts), and the controls answer the frame's mouse and
// keyboard events. Not Unity's own code.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };

        public EventType type { get; set; }
        /// <summary>Screen position, top-left origin.</summary>
        internal Vector2 ScreenPosition;
        internal char Character;
        internal string KeyName = string.Empty;
        internal float Scroll;

        public void Use()
        {
            // Use on a Repaint or Layout event leaves the type as it is without any message here,
            // whereas Unity logs an error for that call.
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent(string.Empty);
        public string text { get; set; } = string.Empty;
        public string tooltip { get; set; } = string.Empty;
        public Texture image { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; font = other.font;
            border = other.border; padding = other.padding;
        }

        static GUIStyleState Copy(GUIStyleState state) => new GUIStyleState { background = state.background, textColor = state.textColor };

        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();

        // Text is measured with a fixed advance per character: a plain estimate, nothing is rendered.
        float Size => fontSize > 0 ? fontSize : 13f;
        float CharWidth => Size * 0.55f;
        float LineHeight => Size * 1.25f;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CharWidth + padding.left + padding.right, lines.Length * LineHeight + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            // Wrapping here splits each line every perLine characters regardless of spaces, unlike
            // Unity, which breaks at word boundaries, so heights can differ from Unity's for the
            // same text.
            return WrappedLines(content?.text ?? string.Empty, width) * LineHeight + padding.top + padding.bottom;
        }

        int WrappedLines(string text, float width)
        {
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / CharWidth));
            int count = 0;
            foreach (string line in text.Split('\n')) count += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return count;
        }

        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
        {
            string text = content?.text ?? string.Empty;
            int targetLine = Math.Max(0, (int)((cursorPixelPosition.y - position.y - padding.top) / LineHeight));
            int column = Math.Max(0, (int)Math.Round((cursorPixelPosition.x - position.x - padding.left) / CharWidth));
            int perLine = wordWrap ? Math.Max(1, (int)((position.width - padding.left - padding.right) / CharWidth)) : int.MaxValue;
            int index = 0, line = 0;
            foreach (string source in text.Split('\n'))
            {
                int rows = wordWrap ? Math.Max(1, (source.Length + perLine - 1) / perLine) : 1;
                for (int row = 0; row < rows; row++, line++)
                {
                    int start = wordWrap ? row * perLine : 0;
                    int length = Math.Min(source.Length - start, wordWrap ? perLine : source.Length);
                    if (line == targetLine) return index + start + Math.Min(column, Math.Max(0, length));
                }
                index += source.Length + 1;
            }
            return text.Length;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true };
        public Font font { get; set; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain static string here that never reaches the system clipboard, unlike Unity, which
        /// reads and writes the operating system's clipboard through this property.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    /// <summary>
    /// The GUI calls answer the event that OnGUI runs for: Repaint records texts, MouseDown and
    /// MouseUp press buttons and toggles and focus text fields, KeyDown edits the focused field.
    /// </summary>
    public static class GUI
    {
        struct Group
        {
            public Vector2 Offset;
            public Rect ClipOnScreen;
        }

        static readonly Stack<Group> groups = new Stack<Group>();
        static Vector2 offset;
        static Rect clip = new Rect(0f, 0f, Screen.width, Screen.height);
        static int controlId;
        static string nextControlName;
        static readonly Dictionary<string, int> namedControls = new Dictionary<string, int>();
        internal static int KeyboardControl;
        static string pendingFocusName;
        internal static Vector2 MouseDownScreenPosition = new Vector2(-1f, -1f);

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>Called by the engine before each OnGUI call.</summary>
        internal static void BeginPass()
        {
            groups.Clear();
            offset = Vector2.zero;
            clip = new Rect(0f, 0f, Screen.width, Screen.height);
            controlId = 0;
            nextControlName = null;
            matrix = Matrix4x4.identity;
            enabled = true;
            color = backgroundColor = contentColor = Color.white;
            namedControls.Clear();
        }

        internal static Rect ToScreen(Rect rect)
        {
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(rect.x + offset.x, rect.y + offset.y, 0f));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(rect.xMax + offset.x, rect.yMax + offset.y, 0f));
            return Rect.MinMaxRect(Math.Min(min.x, max.x), Math.Min(min.y, max.y), Math.Max(min.x, max.x), Math.Max(min.y, max.y));
        }

        static bool Visible(Rect screenRect) => screenRect.Overlaps(clip) || (screenRect.width <= 0f && clip.Contains(screenRect.position));

        static int NextControl()
        {
            int id = ++controlId;
            if (nextControlName != null)
            {
                namedControls[nextControlName] = id;
                if (pendingFocusName == nextControlName) { KeyboardControl = id; pendingFocusName = null; }
                nextControlName = null;
            }
            return id;
        }

        static void Record(Rect rect, string text, string kind)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Rect screen = ToScreen(rect);
            if (!Visible(screen)) return;
            Engine.RecordText(text, screen, kind);
        }

        static bool Pressed(Rect rect)
        {
            Event current = Event.current;
            if (current.type != EventType.MouseUp || !enabled) return false;
            Rect screen = ToScreen(rect);
            if (!screen.Contains(current.ScreenPosition) || !screen.Contains(MouseDownScreenPosition) || !clip.Contains(current.ScreenPosition)) return false;
            current.Use();
            return true;
        }

        /// <summary>
        /// The style argument is ignored: only the text and its on-screen rect are recorded,
        /// whereas Unity draws the label with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, "label");
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "label");
        public static void Label(Rect position, string text) => Record(position, text, "label");

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            NextControl();
            Record(position, content?.text, enabled ? "button" : "button (disabled)");
            return Pressed(position);
        }

        /// <summary>
        /// The style is ignored, and the toggle is recorded as text with a [x] or [ ] prefix
        /// instead of being drawn as Unity's checkbox.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            NextControl();
            Record(position, (value ? "[x] " : "[ ] ") + text, enabled ? "toggle" : "toggle (disabled)");
            return Pressed(position) ? !value : value;
        }

        public static string TextField(Rect position, string text, int maxLength) => EditText(position, text, maxLength, false);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => EditText(position, text, maxLength, false);
        public static string TextArea(Rect position, string text, int maxLength) => EditText(position, text, maxLength, true);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => EditText(position, text, maxLength, true);

        /// <summary>
        /// Typing here only appends at the end and backspace only trims the last character; the
        /// style is ignored, and there is no caret, selection, arrow-key movement or delete key,
        /// all of which Unity's text fields handle.
        /// </summary>
        static string EditText(Rect position, string text, int maxLength, bool multiline)
        {
            int id = NextControl();
            text ??= string.Empty;
            Event current = Event.current;
            if (enabled && current.type == EventType.MouseDown && ToScreen(position).Contains(current.ScreenPosition))
            {
                KeyboardControl = id;
                current.Use();
            }
            else if (enabled && current.type == EventType.KeyDown && KeyboardControl == id)
            {
                if (current.Character != '\0' && (current.Character != '\n' || multiline))
                {
                    if (text.Length < maxLength || maxLength <= 0) text += current.Character;
                    current.Use();
                }
                else if (current.KeyName == "backspace" && text.Length > 0)
                {
                    text = text.Substring(0, text.Length - 1);
                    current.Use();
                }
            }
            Record(position, text.Length > 0 ? text : " ", KeyboardControl == id ? "field (focused)" : "field");
            return text;
        }

        public static void SetNextControlName(string name) => nextControlName = name;

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                KeyboardControl = 0;
                pendingFocusName = null;
                return;
            }
            if (namedControls.TryGetValue(name, out int id)) KeyboardControl = id;
            else pendingFocusName = name;
        }

        public static void BeginGroup(Rect position)
        {
            groups.Push(new Group { Offset = offset, ClipOnScreen = clip });
            Rect screen = ToScreen(position);
            clip = Rect.MinMaxRect(Math.Max(clip.xMin, screen.xMin), Math.Max(clip.yMin, screen.yMin), Math.Min(clip.xMax, screen.xMax), Math.Min(clip.yMax, screen.yMax));
            offset += position.position;
        }

        public static void EndGroup()
        {
            if (groups.Count == 0) return;
            Group group = groups.Pop();
            offset = group.Offset;
            clip = group.ClipOnScreen;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);

        /// <summary>
        /// Both alwaysShow flags are ignored and no scrollbars are drawn or dragged, unlike Unity,
        /// so the view moves only through the wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event current = Event.current;
            if (current.type == EventType.ScrollWheel && ToScreen(position).Contains(current.ScreenPosition))
            {
                scrollPosition.y += current.Scroll * 20f;
                current.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            BeginGroup(position);
            offset -= scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView() => EndGroup();

        /// <summary>
        /// Every DrawTexture and DrawTextureWithTexCoords overload has an empty body: nothing is
        /// drawn or recorded, whereas Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }
}
