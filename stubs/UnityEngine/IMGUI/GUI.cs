// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event): nothing is drawn; controls answer the host's
// pointer and key events within their rects (GUI coordinates: origin top-left, y down = Screen.height - pointer y).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Event
    {
        EventType type0;
        public static Event current { get; set; }
        public EventType type { get => type0; set => type0 = value; }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool isKey => rawType == EventType.KeyDown || rawType == EventType.KeyUp;
        public bool isMouse => rawType == EventType.MouseDown || rawType == EventType.MouseUp || rawType == EventType.MouseMove || rawType == EventType.MouseDrag;
        /// <summary>
        /// Unlike Unity, which logs an error when Use is called during Repaint or Layout, this stub
        /// silently leaves those events unchanged.
        /// </summary>
        public void Use() { if (type0 != EventType.Repaint && type0 != EventType.Layout) type0 = EventType.Used; }
        internal Event(EventType t) { type0 = rawType = t; }
        public Event() : this(EventType.Ignore) { }
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } public Texture image { get; set; } public string tooltip { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { text = ""; this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
    }

    public sealed class GUIStyleState { public Color textColor { get; set; } = Color.black; public Texture2D background { get; set; } }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; font = other.font;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom); margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        /// <summary>
        /// Each read gives a new GUIStyle here, while Unity returns one shared style, so reference
        /// comparisons against it never match.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        // Text metrics approximated from the string: 0.55 em per character, 1.2 em per line (no font rasteriser here).
        float Em => fontSize > 0 ? fontSize : 13f;
        static string Plain(GUIContent c, bool rich) { var t = c?.text ?? ""; return rich ? System.Text.RegularExpressions.Regex.Replace(t, "<[^>]+>", "") : t; }
        public Vector2 CalcSize(GUIContent content)
        {
            float w = 0; var lines = Plain(content, richText).Split('\n'); foreach (var l in lines) w = Mathf.Max(w, l.Length * Em * 0.55f);
            if (content?.image != null) w += content.image.width;
            return new Vector2(fixedWidth > 0 ? fixedWidth : Mathf.Ceil(w + padding.horizontal), fixedHeight > 0 ? fixedHeight : Mathf.Ceil(lines.Length * Em * 1.2f + padding.vertical));
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = Mathf.Max(1f, width - padding.horizontal); int n = 0;
            foreach (var l in Plain(content, richText).Split('\n')) n += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(l.Length * Em * 0.55f / inner)) : 1;
            return Mathf.Ceil(n * Em * 1.2f + padding.vertical);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        static GUIStyle Make(string n, int pad, TextAnchor a, bool wrap, Color c) => new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2 + 1, pad / 2 + 1), margin = new RectOffset(4, 4, 4, 4), alignment = a, wordWrap = wrap, normal = new GUIStyleState { textColor = c } };
        public GUIStyle box { get; set; } = Make("box", 6, TextAnchor.UpperCenter, false, new Color(0.8f, 0.8f, 0.8f));
        public GUIStyle button { get; set; } = Make("button", 6, TextAnchor.MiddleCenter, false, new Color(0.9f, 0.9f, 0.9f));
        public GUIStyle label { get; set; } = Make("label", 2, TextAnchor.UpperLeft, true, new Color(0.9f, 0.9f, 0.9f));
        public GUIStyle textField { get; set; } = Make("textfield", 3, TextAnchor.UpperLeft, false, new Color(0.8f, 0.8f, 0.8f));
        public GUIStyle toggle { get; set; } = Make("toggle", 2, TextAnchor.UpperLeft, false, new Color(0.9f, 0.9f, 0.9f));
        public GUIStyle scrollView { get; set; } = Make("scrollview", 1, TextAnchor.UpperLeft, false, Color.white);
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public struct Resolution { public int width { get; set; } public int height { get; set; } public RefreshRate refreshRateRatio { get; set; } public override string ToString() => width + " x " + height; }
    public struct RefreshRate { public uint numerator; public uint denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    // The host's screen: 1920x1080 at 96 dpi; SetResolution changes what width/height report, as a window resize would.
    public static class Screen
    {
        static readonly Resolution native = new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// This stub always reports 96, while Unity reports the actual display's dpi.
        /// </summary>
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        /// <summary>
        /// This stub always returns the fixed 1920x1080 at 60 Hz, while Unity reports the monitor's
        /// current mode.
        /// </summary>
        public static Resolution currentResolution => native;
        /// <summary>
        /// This stub always lists these three sizes, while Unity lists the modes the monitor
        /// supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720, refreshRateRatio = native.refreshRateRatio }, new Resolution { width = 1600, height = 900, refreshRateRatio = native.refreshRateRatio }, native };
        /// <summary>
        /// Here the new width and height apply at once and the full-screen mode changes even when
        /// the size is rejected; Unity applies a resolution change only once the current frame has
        /// finished.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { if (width > 0 && height > 0) { Screen.width = width; Screen.height = height; } fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        internal static Texture2D texture;
        /// <summary>
        /// This stub only stores the texture and ignores hotspot and cursorMode, while Unity
        /// changes the visible cursor.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Cursor.texture = texture;
    }

    public sealed class Font : Object
    {
        Material mat;
        // A font's glyph material, made on first use as Unity's dynamic fonts have one.
        public Material material { get => mat ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; set => mat = value; }
    }
}
