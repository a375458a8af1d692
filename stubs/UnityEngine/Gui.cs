// Stand-in for Unity's immediate-mode GUI (IMGUI). It draws nothing: every layout control takes the
// next rect down one column, and each label, button and text field records its text and rect for
// the current pass, so the example host can print what the window shows and click on it.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Window resets the column to the top and calls the window function at once; each layout
    /// control then takes its rect from GUILayoutUtility.Next, and GUI.Record adds its text to
    /// Shown and picks up its tooltip when the mouse is over it. Input comes only from
    /// Event.current and Typed.
    /// </summary>
    public sealed class Event
    {
        public static Event current = new Event();

        public EventType type;
        public EventType rawType;
        public KeyCode keyCode;
        public int button;
        public Vector2 mousePosition;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text;
        public string tooltip;

        public GUIContent(string text) : this(text, null)
        {
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text ?? "";
            this.tooltip = tooltip;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText = true;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;

        public GUIStyle()
        {
        }

        /// <summary>Copies the states too, so changing one style never changes another.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
            onHover = Copy(other.onHover);
            onActive = Copy(other.onActive);
            onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        private static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { textColor = state.textColor, background = state.background };
        }

        /// <summary>Measured from the text's length and the font size, with no font.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(content.text.Length * size * 0.55f + padding.left + padding.right,
                size * 1.4f + padding.top + padding.bottom);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal float? width;
        internal float? height;
    }

    public static class GUIUtility
    {
        private static int _keyboardControl;

        /// <summary>Nonzero while a text field has the keyboard; setting 0 takes it away.</summary>
        public static int keyboardControl
        {
            get { return _keyboardControl; }
            set
            {
                _keyboardControl = value;
                if (value == 0) GUI.focusedName = "";
            }
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));
        public static int depth;
        public static string tooltip = "";

        /// <summary>The texts drawn in this pass with their rects; the host clears it before a pass.</summary>
        public static readonly List<KeyValuePair<string, Rect>> Shown = new List<KeyValuePair<string, Rect>>();
        /// <summary>The last window drawn and the matrix it was drawn with.</summary>
        public static Rect LastWindow;
        public static Matrix4x4 LastMatrix;
        /// <summary>Text the host typed; the text field with the keyboard takes it at the next KeyDown.</summary>
        public static string Typed;

        internal static string focusedName = "";
        private static string _nextName = "";
        internal static float column;
        internal static float width;
        internal static Rect last;

        public static Rect Window(int id, Rect rect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            column = 0f;
            width = rect.width;
            tooltip = "";
            LastWindow = rect;
            LastMatrix = matrix;
            func(id);
            return rect;
        }

        /// <summary>
        /// Does nothing here, so the window never moves; in Unity this lets the user drag the
        /// window by that area.
        /// </summary>
        public static void DragWindow(Rect rect)
        {
        }

        public static void DrawTexture(Rect rect, Texture texture)
        {
        }

        public static void Label(Rect rect, string text, GUIStyle style)
        {
            Record(new GUIContent(text), rect);
        }

        public static bool Button(Rect rect, GUIContent content, GUIStyle style)
        {
            Record(content, rect);
            Event ev = Event.current;
            // Fires on any mouse-up inside the rect, whereas a Unity button fires only when the
            // press also began on it.
            if (!enabled || ev.type != EventType.MouseUp || !rect.Contains(ev.mousePosition)) return false;
            ev.Use();
            return true;
        }

        public static void SetNextControlName(string name)
        {
            _nextName = name ?? "";
        }

        public static string GetNameOfFocusedControl()
        {
            return GUIUtility.keyboardControl != 0 ? focusedName : "";
        }

        internal static void Record(GUIContent content, Rect rect)
        {
            Shown.Add(new KeyValuePair<string, Rect>(content.text, rect));
            if (!string.IsNullOrEmpty(content.tooltip) && rect.Contains(Event.current.mousePosition)) tooltip = content.tooltip;
        }

        internal static string TextField(Rect rect, string text, int maxLength)
        {
            string name = _nextName;
            _nextName = "";
            Record(new GUIContent(text), rect);
            Event ev = Event.current;
            if (ev.type == EventType.MouseDown)
            {
                if (enabled && rect.Contains(ev.mousePosition))
                {
                    GUIUtility.keyboardControl = 1;
                    focusedName = name;
                    ev.Use();
                }
                else if (focusedName == name)
                {
                    GUIUtility.keyboardControl = 0;
                }
            }
            else if (ev.type == EventType.KeyDown && Typed != null && GetNameOfFocusedControl() == name && name.Length > 0)
            {
                // The whole text is replaced by Typed, cut to maxLength, on one KeyDown, where
                // Unity's text field edits it a character at a time.
                text = Typed.Length > maxLength ? Typed.Substring(0, maxLength) : Typed;
                Typed = null;
            }
            return text;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return Next(options, height);
        }

        public static Rect GetLastRect()
        {
            return GUI.last;
        }

        /// <summary>The next rect down the window's one column.</summary>
        internal static Rect Next(GUILayoutOption[] options, float height)
        {
            float w = GUI.width;
            foreach (GUILayoutOption option in options)
            {
                if (option.width.HasValue) w = option.width.Value;
                if (option.height.HasValue) height = option.height.Value;
            }
            GUI.last = new Rect(0f, GUI.column, w, height);
            GUI.column += height;
            return GUI.last;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { height = height };
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        /// <summary>
        /// Does nothing, so controls meant to sit side by side still stack down the one column,
        /// unlike Unity.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>
        /// Neither scrolls nor clips: the position comes back unchanged and the content keeps
        /// taking rects down the column.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options)
        {
            return position;
        }

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
            GUI.column += pixels;
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Label(new GUIContent(text), style, options);
        }

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            // Every layout control is 22 high unless a Height option is given, where Unity
            // measures it from its style and content.
            GUI.Record(content, GUILayoutUtility.Next(options, 22f));
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Button(new GUIContent(text), style, options);
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GUILayoutUtility.Next(options, 22f), content, style);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TextField(GUILayoutUtility.Next(options, 22f), text, maxLength);
        }

        /// <summary>Returns the value it is given: nothing here drags.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Next(options, 22f);
            return value;
        }
    }
}
