// Stand-in for the Unity engine: host input (keyboard, pointer, scroll) fed by the player, the legacy Input class and KeyCode.
// Host pointer coordinates are Unity screen pixels (origin bottom-left), like Mouse.position.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    public static class UnityHostInput
    {
        internal struct Ev { public int kind; public Key key; public float x, y; public int button; public bool down; }
        static readonly object gate = new object();
        static List<Ev> queue = new List<Ev>();
        static readonly Dictionary<string, Key> names = BuildNames();
        internal static int frame;
        internal static readonly bool[] keyDown = new bool[(int)Key.F12 + 1];
        internal static readonly int[] keyDownFrame = new int[keyDown.Length], keyUpFrame = new int[keyDown.Length];
        internal static readonly bool[] button = new bool[3];
        internal static readonly int[] buttonDownFrame = new int[3], buttonUpFrame = new int[3];
        internal static Vector2 position, delta, scroll;

        static Dictionary<string, Key> BuildNames()
        {
            var d = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);
            foreach (Key k in Enum.GetValues(typeof(Key))) d[k.ToString()] = k;
            d["Return"] = Key.Enter; d["Esc"] = Key.Escape; d["LeftControl"] = Key.LeftCtrl; d["RightControl"] = Key.RightCtrl; d["Control"] = Key.LeftCtrl; d["Ctrl"] = Key.LeftCtrl; d["Shift"] = Key.LeftShift; d["Alt"] = Key.LeftAlt;
            d["LeftCommand"] = Key.LeftMeta; d["RightCommand"] = Key.RightMeta; d["LeftWindows"] = Key.LeftMeta; d["RightWindows"] = Key.RightMeta; d["KeypadEnter"] = Key.NumpadEnter;
            for (int i = 0; i <= 9; i++) { d["Alpha" + i] = d[i.ToString()] = Key.Digit0 + i; d["Keypad" + i] = Key.Numpad0 + i; }
            return d;
        }
        internal static Key Parse(string name) => name != null && names.TryGetValue(name.Trim(), out var k) ? k : throw new ArgumentException("Unknown key name: " + name);
        static void Enq(Ev e) { lock (gate) queue.Add(e); }
        public static void KeyDown(string keyName) => Enq(new Ev { kind = 0, key = Parse(keyName), down = true });
        public static void KeyUp(string keyName) => Enq(new Ev { kind = 0, key = Parse(keyName), down = false });
        public static void PointerMove(float x, float y) => Enq(new Ev { kind = 1, x = x, y = y });
        public static void PointerButton(int button, bool down) => Enq(new Ev { kind = 2, button = button, down = down });
        public static void Scroll(float y) => Enq(new Ev { kind = 3, y = y });

        // Applies the queued host events: the Input System sees them this frame (unless an onEvent listener marks them handled); IMGUI always gets them.
        internal static void NewFrame()
        {
            List<Ev> evs; lock (gate) { evs = queue; queue = new List<Ev>(); }
            frame++; var before = position; scroll = Vector2.zero;
            foreach (var e in evs)
            {
                GUI.HostEvent(e);
                InputDevice dev = e.kind == 0 ? Keyboard.current : (InputDevice)Mouse.current;
                if (InputSystem.InputSystem.Dispatch(dev)) continue;
                switch (e.kind)
                {
                    case 0: { int i = (int)e.key; if (keyDown[i] == e.down) break; keyDown[i] = e.down; if (e.down) keyDownFrame[i] = frame; else keyUpFrame[i] = frame; break; }
                    case 1: position = new Vector2(e.x, e.y); break;
                    case 2: { int i = e.button; if (i < 0 || i > 2 || button[i] == e.down) break; button[i] = e.down; if (e.down) buttonDownFrame[i] = frame; else buttonUpFrame[i] = frame; break; }
                    case 3: scroll.y += e.y; break;
                }
            }
            delta = position - before;
        }

        internal static KeyCode ToKeyCode(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k == Key.Digit0) return KeyCode.Alpha0;
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            switch (k)
            {
                case Key.Space: return KeyCode.Space; case Key.Enter: return KeyCode.Return; case Key.Tab: return KeyCode.Tab; case Key.Escape: return KeyCode.Escape;
                case Key.Backspace: return KeyCode.Backspace; case Key.Delete: return KeyCode.Delete; case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.UpArrow: return KeyCode.UpArrow; case Key.DownArrow: return KeyCode.DownArrow; case Key.LeftArrow: return KeyCode.LeftArrow; case Key.RightArrow: return KeyCode.RightArrow;
                case Key.LeftShift: return KeyCode.LeftShift; case Key.RightShift: return KeyCode.RightShift; case Key.LeftCtrl: return KeyCode.LeftControl; case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftAlt: return KeyCode.LeftAlt; case Key.RightAlt: return KeyCode.RightAlt; case Key.Home: return KeyCode.Home; case Key.End: return KeyCode.End;
                case Key.PageUp: return KeyCode.PageUp; case Key.PageDown: return KeyCode.PageDown; case Key.Insert: return KeyCode.Insert;
                default: return KeyCode.None;
            }
        }
    }

    /// <summary>
    /// Only ResetInputAxes exists here, as an empty method. Unity's legacy Input class also has
    /// GetKey, GetAxis, mousePosition and similar members, which this stub lacks.
    /// </summary>
    public static class Input
    {
        // Resets the legacy Input Manager's axes. The game reads no legacy axes, and Input System devices are not affected by it in Unity either.
        public static void ResetInputAxes() { }
    }

    /// <summary>
    /// Only a subset of Unity's KeyCode members is declared, at Unity's numeric values. Members
    /// such as F13, CapsLock, Numlock, Mouse3 and the joystick buttons are absent here but present
    /// in Unity.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
