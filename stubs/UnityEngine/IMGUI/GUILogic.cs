// Stand-in for the Unity engine's immediate-mode GUI controls (GUI, GUILayout, GUILayoutUtility, GUIUtility): no drawing; each frame one host event
// (or Repaint) is current; Button/Toggle/SelectionGrid fire on mouse-up over the control that took the mouse-down, TextField takes typed keys.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class GUI
    {
        static readonly Queue<Event> pending = new Queue<Event>();
        static Vector2 guiMouse; static Rect? hot; static string keyboardFocus, nextName;
        internal static readonly List<Vector2> offsets = new List<Vector2>();   // group / scroll-view origins (GUI space, before matrix)
        static readonly List<Rect> clips = new List<Rect>();   // their visible screen rects: controls outside them take no clicks
        static Matrix4x4 m = Matrix4x4.identity;
        static GUISkin skinValue;
        public static GUISkin skin { get => skinValue ??= ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get => m; set => m = value; }

        // Host events become IMGUI events (key names map to KeyCode; pointer y flips to GUI space).
        internal static void HostEvent(UnityHostInput.Ev e)
        {
            Event ev = null; bool shift = UnityHostInput.keyDown[(int)Key.LeftShift] || UnityHostInput.keyDown[(int)Key.RightShift];
            switch (e.kind)
            {
                // Only letters, digits, space, period, minus and comma get a character here, with
                // other keys giving '\0'; Unity delivers the character typed under the user's
                // keyboard layout.
                case 0: ev = new Event(e.down ? EventType.KeyDown : EventType.KeyUp) { keyCode = UnityHostInput.ToKeyCode(e.key), character = e.down ? Char(e.key, shift) : '\0' }; break;
                case 1: guiMouse = new Vector2(e.x, Screen.height - e.y); ev = new Event(UnityHostInput.button[0] ? EventType.MouseDrag : EventType.MouseMove); break;
                case 2: ev = new Event(e.down ? EventType.MouseDown : EventType.MouseUp) { button = e.button }; break;
                case 3: ev = new Event(EventType.ScrollWheel) { delta = new Vector2(0f, -e.y / 40f) }; break;
            }
            ev.mousePosition = guiMouse; pending.Enqueue(ev);
        }
        static char Char(Key k, bool shift)
        {
            if (k >= Key.A && k <= Key.Z) return (char)((shift ? 'A' : 'a') + (k - Key.A));
            if (k >= Key.Digit1 && k <= Key.Digit9) return (char)('1' + (k - Key.Digit1));
            if (k >= Key.Numpad1 && k <= Key.Numpad9) return (char)('1' + (k - Key.Numpad1));
            switch (k) { case Key.Digit0: case Key.Numpad0: return '0'; case Key.Space: return ' '; case Key.Period: case Key.NumpadPeriod: return '.'; case Key.Minus: case Key.NumpadMinus: return shift ? '_' : '-'; case Key.Comma: return ','; default: return '\0'; }
        }

        // Called once per frame after LateUpdate: canvases update, cameras "render" (RenderPipelineManager callbacks), GUI state is reset, then the next host event
        // (mouse moves are folded into it) or Repaint becomes Event.current for this frame's OnGUI calls.
        internal static void BeginFrameGUI()
        {
            Canvas.UpdateAll(); Rendering.RenderPipelineManager.RenderCameras(); BeginOnGUI();
            Event ev = null;
            while (pending.Count > 0) { ev = pending.Dequeue(); if (ev.rawType != EventType.MouseMove && ev.rawType != EventType.MouseDrag || pending.Count == 0) break; }
            // Each frame has exactly one current event and no Layout event is ever made, unlike
            // Unity, which calls OnGUI once for Layout and again for each queued input or Repaint
            // event, often several times a frame.
            if (ev == null || ev.rawType == EventType.MouseMove) ev = new Event(EventType.Repaint) { mousePosition = guiMouse };
            if (Event.current != null && Event.current.rawType == EventType.MouseUp) hot = null;
            // Unity stores a control ID here, while this stub stores 1 while a press is held and 0
            // otherwise, so code comparing it with its own control IDs gets no match.
            Event.current = ev; GUIUtility.hotControl = hot.HasValue ? 1 : 0;
        }
        // Called before each OnGUI: Unity resets GUI state and the layout for every script.
        internal static void BeginOnGUI() { m = Matrix4x4.identity; color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; offsets.Clear(); clips.Clear(); GUILayout.Reset(); }

        // The control's rect in screen GUI space (groups and GUI.matrix applied) and whether the mouse is inside it.
        internal static Rect ToScreen(Rect r)
        {
            foreach (var o in offsets) r.position += o;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        static bool Same(Rect a, Rect b) => Mathf.Abs(a.x - b.x) < 0.5f && Mathf.Abs(a.y - b.y) < 0.5f && Mathf.Abs(a.width - b.width) < 0.5f && Mathf.Abs(a.height - b.height) < 0.5f;
        // Press/release logic shared by buttons: true on mouse-up over the control that took the mouse-down.
        static bool Visible(Vector2 p) { foreach (var c in clips) if (!c.Contains(p)) return false; return true; }
        internal static bool Clicked(Rect position)
        {
            var e = Event.current; if (e == null || !enabled) return false;
            var s = ToScreen(position); string name = nextName; nextName = null;
            if (e.type == EventType.MouseDown && !Visible(e.mousePosition)) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && s.Contains(e.mousePosition)) { hot = s; if (name != null || keyboardFocus != null) keyboardFocus = name; e.Use(); return false; }
            if (e.type == EventType.MouseUp && hot.HasValue && Same(hot.Value, s)) { bool inside = s.Contains(e.mousePosition); hot = null; e.Use(); if (inside) changed = true; return inside; }
            return false;
        }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static bool Button(Rect position, string text) => Clicked(position);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(position);
        public static bool Toggle(Rect position, bool value, string text) => Clicked(position) ? !value : value;
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount)
        {
            int n = texts?.Length ?? 0; if (n == 0 || xCount <= 0) return selected; int rows = (n + xCount - 1) / xCount; float w = position.width / xCount, h = position.height / rows;
            for (int i = 0; i < n; i++) if (Clicked(new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h))) selected = i;
            return selected;
        }
        public static string TextField(Rect position, string text) => TextField(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength)
        {
            text ??= ""; string name = nextName; nextName = null; var e = Event.current; if (e == null || !enabled) return text;
            var s = ToScreen(position); string id = name ?? "#" + s;
            // Unlike Unity's field, which has a caret, selection and arrow-key movement, this stub
            // only appends typed characters at the end and removes the last one on Backspace.
            if (e.type == EventType.MouseDown && e.button == 0 && s.Contains(e.mousePosition) && Visible(e.mousePosition)) { keyboardFocus = id; e.Use(); return text; }
            if (e.type != EventType.KeyDown || keyboardFocus != id) return text;
            if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); e.Use(); changed = true; }
            else if (e.character != '\0' && (maxLength < 0 || text.Length < maxLength)) { text += e.character; e.Use(); changed = true; }
            return text;
        }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void BeginGroup(Rect position) { clips.Add(ToScreen(position)); offsets.Add(position.position); }
        public static void EndGroup() { if (offsets.Count > 0) offsets.RemoveAt(offsets.Count - 1); if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }
        // Scroll view: children are placed at position - scrollPosition; the wheel over it scrolls within viewRect.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && ToScreen(position).Contains(e.mousePosition) && Visible(e.mousePosition)) { scrollPosition += e.delta * 20f; e.Use(); }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            clips.Add(ToScreen(position)); offsets.Add(position.position - scrollPosition + viewRect.position); return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => keyboardFocus = name;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Nothing here allocates control IDs the way Unity's GUIUtility.GetControlID does, and
        /// only BeginFrameGUI sets this value.
        /// </summary>
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// This stub returns the point unchanged, while Unity converts it through GUI.matrix and
        /// the current groups.
        /// </summary>
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
    }

    public sealed class GUILayoutOption
    {
        internal readonly int kind; internal readonly float value;   // 0 width, 1 height, 2 min width, 3 min height
        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    // Single-pass layout: areas and groups place controls one after another (vertical: full width, horizontal: content width).
    public static class GUILayout
    {
        sealed class Group { public Rect rect; public bool horizontal; public float cursor, extent; public Vector2 pad; public bool area, scrollView; public Rect viewRect; public string key; }
        static readonly Dictionary<string, float> contentHeights = new Dictionary<string, float>();   // scroll view content height seen last frame
        static readonly List<Group> stack = new List<Group>();
        internal static void Reset() => stack.Clear();
        static Group Top { get { if (stack.Count == 0) stack.Add(new Group { rect = new Rect(0, 0, Screen.width, Screen.height) }); return stack[stack.Count - 1]; } }
        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(2, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(3, minHeight);

        // Allocates the next rect of the current group for content of the given natural size.
        internal static Rect Next(Vector2 natural, GUIStyle style, GUILayoutOption[] options, bool stretch = true)
        {
            var g = Top; float w = -1, h = -1, minW = 0, minH = 0;
            if (options != null) foreach (var o in options) switch (o.kind) { case 0: w = o.value; break; case 1: h = o.value; break; case 2: minW = o.value; break; case 3: minH = o.value; break; }
            var mg = style?.margin ?? new RectOffset();
            if (w < 0) w = g.horizontal || !stretch ? natural.x : g.rect.width - mg.horizontal;
            if (h < 0) h = style != null && !g.horizontal && stretch ? Mathf.Max(natural.y, style.CalcHeight(null, w)) : natural.y;
            w = Mathf.Max(w, minW); h = Mathf.Max(h, minH);
            Rect r = g.horizontal ? new Rect(g.rect.x + g.cursor + mg.left, g.rect.y + mg.top, w, h) : new Rect(g.rect.x + mg.left, g.rect.y + g.cursor + mg.top, w, h);
            g.cursor += (g.horizontal ? w + mg.horizontal : h + mg.vertical);
            g.extent = Mathf.Max(g.extent, g.horizontal ? h + mg.vertical : w + mg.horizontal);
            return r;
        }
        static Rect Content(string text, GUIStyle style, GUILayoutOption[] options) => Next(style.CalcSize(new GUIContent(text)), style, options);
        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var g = Top; float w = g.horizontal ? style.CalcSize(new GUIContent(text)).x : g.rect.width - style.margin.horizontal;
            Next(new Vector2(style.CalcSize(new GUIContent(text)).x, style.CalcHeight(new GUIContent(text), w)), style, options, false);
        }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(Content(text, style, options));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(Content(text, style, options)) ? !value : value;
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(Content(string.IsNullOrEmpty(text) ? " " : text, GUI.skin.textField, options), text, maxLength);
        public static void Space(float pixels) { var g = Top; g.cursor += pixels; }
        /// <summary>
        /// This stub does nothing here, while Unity hands this spot the leftover space of its
        /// group, pushing later controls to the end.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            var pad = style?.padding ?? new RectOffset(); stack.Add(new Group { rect = pad.Remove(screenRect), area = true });
        }
        public static void EndArea() => Pop();
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var parent = Top; float w = parent.horizontal ? 0f : parent.rect.width, h = parent.horizontal ? parent.rect.height : 0f;
            if (options != null) foreach (var o in options) { if (o.kind == 0 || o.kind == 2) w = Mathf.Max(o.kind == 0 ? 0 : w, o.value); if (o.kind == 1 || o.kind == 3) h = Mathf.Max(o.kind == 1 ? 0 : h, o.value); }
            var pad = style?.padding ?? new RectOffset();
            var origin = parent.horizontal ? new Vector2(parent.rect.x + parent.cursor, parent.rect.y) : new Vector2(parent.rect.x, parent.rect.y + parent.cursor);
            stack.Add(new Group { rect = new Rect(origin.x + pad.left, origin.y + pad.top, Mathf.Max(0, (w > 0 ? w : parent.rect.width) - pad.horizontal), Mathf.Max(0, h - pad.vertical)), horizontal = horizontal, viewRect = new Rect(0, 0, w, h), pad = new Vector2(pad.horizontal, pad.vertical) });
        }
        public static void EndHorizontal() => Pop();
        public static void EndVertical() => Pop();
        static void Pop()
        {
            if (stack.Count == 0) return; var g = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
            if (g.scrollView) { GUI.EndScrollView(); contentHeights[g.key] = g.cursor; }
            if (g.area || stack.Count == 0) return;
            var parent = Top;
            float used = g.scrollView ? g.viewRect.height : (g.horizontal ? g.extent : g.cursor) + g.pad.y;
            float across = g.scrollView ? g.viewRect.width : Mathf.Max(g.horizontal ? g.cursor : g.extent, g.viewRect.width) + g.pad.x;
            if (!g.scrollView && g.viewRect.height > 0) used = Mathf.Max(used, g.viewRect.height);
            if (parent.horizontal) { parent.cursor += across; parent.extent = Mathf.Max(parent.extent, used); }
            else { parent.cursor += used; parent.extent = Mathf.Max(parent.extent, across); }
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, false, false, options);
        // The scroll view fills the rest of its group; its content is laid out from its top, moved by scrollPosition.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            var parent = Top; float w = parent.horizontal ? 200f : parent.rect.width, h = parent.horizontal ? parent.rect.height : Mathf.Max(20f, parent.rect.height - parent.cursor);
            if (options != null) foreach (var o in options) { if (o.kind == 0) w = o.value; if (o.kind == 1) h = o.value; }
            var view = parent.horizontal ? new Rect(parent.rect.x + parent.cursor, parent.rect.y, w, h) : new Rect(parent.rect.x, parent.rect.y + parent.cursor, w, h);
            // The content height comes from the previous frame's Pop, keyed by the view's screen
            // rect, while Unity measures it in the same frame's Layout pass; on the first frame,
            // or after the view moves, the content counts as exactly one view high and cannot
            // scroll.
            string key = GUI.ToScreen(view).ToString(); float content = contentHeights.TryGetValue(key, out var ch) ? ch : h;
            scrollPosition = GUI.BeginScrollView(view, scrollPosition, new Rect(0, 0, w, content));
            stack.Add(new Group { rect = new Rect(0, 0, w - 16f, 100000f), scrollView = true, viewRect = new Rect(0, 0, w, h), key = key });
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();
        internal static Rect GetRect(float width, float height, GUILayoutOption[] options) => Next(new Vector2(width, height), null, options, false);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.GetRect(width, height, options);
    }
}
