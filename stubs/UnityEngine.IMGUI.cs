// Stand-in for the Unity engine's immediate-mode GUI, written from what src/ calls. Nothing is drawn
// and nothing is laid out: each label, button and slider is recorded, in order, so the host can print
// what OnGUI showed and click its n-th control (Host.Click, Host.Slide).
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            // The offsets are shared with the copied style in this stub, so changing the copy's
            // padding also changes the original's; in Unity the copy has its own.
            border = other.border; padding = other.padding; margin = other.margin;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        /// <summary>
        /// This stub returns a new style on each call, whereas Unity's GUIStyle.none is one shared
        /// style.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin
    {
        public Font font;
        public GUIStyle verticalScrollbar = new GUIStyle();
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        /// <summary>One control that OnGUI drew: its kind (label, button, slider) and its text or value.</summary>
        public sealed class Control
        {
            public string Kind, Text;
            public override string ToString() => Kind + " " + Text;
        }

        internal static readonly List<Control> Drawn = new List<Control>();
        internal static int PendingClick = -1, PendingSlide = -1;
        internal static float SlideValue;
        static int click = -1, slide = -1;
        static GUISkin ownSkin;

        public static GUISkin skin => ownSkin ??= new GUISkin { font = new Font { name = "Arial" } };
        public static Matrix4x4 matrix { get; set; }
        public static Color color { get; set; } = Color.white;

        internal static void Reset() { Drawn.Clear(); PendingClick = PendingSlide = -1; ownSkin = null; }

        /// <summary>Starts an OnGUI pass; the mouse pass takes the host's pending click or slide.</summary>
        internal static void Begin(Event e, bool mouse)
        {
            Event.current = e;
            Drawn.Clear();
            click = slide = -1;
            if (!mouse) return;
            click = PendingClick; slide = PendingSlide;
            PendingClick = PendingSlide = -1;
        }

        internal static bool Record(string kind, string text)
        {
            Drawn.Add(new Control { Kind = kind, Text = text });
            return Drawn.Count - 1 == click;
        }

        internal static float Slider(float value, float min, float max)
        {
            // The value changes only when the host's slide names this control's index, which is
            // the number of controls recorded before it. Otherwise the value passes through
            // unchanged.
            if (Drawn.Count == slide) value = Mathf.Clamp(SlideValue, min, max);
            Record("slider", value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture2D image, Rect texCoords) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);
        /// <summary>
        /// In this stub a button is true only in the mouse pass whose pending click is its index,
        /// not on a mouse release over its rect as in Unity.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => Record("button", text);
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        /// <summary>
        /// This stub returns the position it was given, whereas in Unity the user's scrolling moves
        /// it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("button", text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb,
            params GUILayoutOption[] options) => GUI.Slider(value, leftValue, rightValue);
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect is always at 0,0 with the asked size in this stub, whereas Unity's GetRect
        /// reserves room in the layout and returns where that room lies.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
