// Stand-in for the Unity engine's Input System package (UnityEngine.InputSystem and sub-namespaces): devices read the host input of UnityHostInput.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using H = UnityEngine.UnityHostInput;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Stops at F12, while the package's Key enum goes on with OEM1 to OEM5. The key arrays here
    /// and in UnityHostInput are sized on the assumption that F12 is the last member.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputControl { public string path { get; internal set; } public InputDevice device { get; internal set; } }
    public abstract class InputControl<TValue> : InputControl where TValue : struct { public abstract TValue ReadValue(); }

    public class InputDevice : InputControl { }

    public class Keyboard : InputDevice
    {
        static Keyboard instance;
        /// <summary>
        /// Created on first use, so it is never null here, and Mouse.current is never null either.
        /// In the package, current is null when no such device is connected.
        /// </summary>
        public static Keyboard current => instance ??= new Keyboard();
        readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];
        Keyboard() { for (int i = 1; i < keys.Length; i++) keys[i] = new KeyControl((Key)i) { device = this, path = "/Keyboard/" + (Key)i }; }
        public KeyControl this[Key key] => keys[(int)key];
        /// <summary>
        /// Only some keys get named properties here; jKey, mKey and f1Key, for example, are
        /// missing, although the package has all of them. The indexer covers every key except None,
        /// whose slot stays null.
        /// </summary>
        public KeyControl aKey => keys[(int)Key.A]; public KeyControl bKey => keys[(int)Key.B]; public KeyControl cKey => keys[(int)Key.C]; public KeyControl dKey => keys[(int)Key.D];
        public KeyControl eKey => keys[(int)Key.E]; public KeyControl fKey => keys[(int)Key.F]; public KeyControl gKey => keys[(int)Key.G]; public KeyControl hKey => keys[(int)Key.H];
        public KeyControl iKey => keys[(int)Key.I]; public KeyControl kKey => keys[(int)Key.K]; public KeyControl lKey => keys[(int)Key.L]; public KeyControl pKey => keys[(int)Key.P];
        public KeyControl qKey => keys[(int)Key.Q]; public KeyControl rKey => keys[(int)Key.R]; public KeyControl sKey => keys[(int)Key.S]; public KeyControl uKey => keys[(int)Key.U];
        public KeyControl wKey => keys[(int)Key.W]; public KeyControl yKey => keys[(int)Key.Y];
        public KeyControl digit1Key => keys[(int)Key.Digit1]; public KeyControl digit2Key => keys[(int)Key.Digit2]; public KeyControl digit3Key => keys[(int)Key.Digit3];
        public KeyControl digit4Key => keys[(int)Key.Digit4]; public KeyControl digit5Key => keys[(int)Key.Digit5];
        public KeyControl numpad1Key => keys[(int)Key.Numpad1]; public KeyControl numpad2Key => keys[(int)Key.Numpad2]; public KeyControl numpad3Key => keys[(int)Key.Numpad3]; public KeyControl numpad4Key => keys[(int)Key.Numpad4];
        public KeyControl escapeKey => keys[(int)Key.Escape]; public KeyControl spaceKey => keys[(int)Key.Space]; public KeyControl tabKey => keys[(int)Key.Tab];
        public KeyControl upArrowKey => keys[(int)Key.UpArrow]; public KeyControl downArrowKey => keys[(int)Key.DownArrow]; public KeyControl leftArrowKey => keys[(int)Key.LeftArrow]; public KeyControl rightArrowKey => keys[(int)Key.RightArrow];
        public KeyControl leftAltKey => keys[(int)Key.LeftAlt]; public KeyControl rightAltKey => keys[(int)Key.RightAlt]; public KeyControl leftCtrlKey => keys[(int)Key.LeftCtrl]; public KeyControl rightCtrlKey => keys[(int)Key.RightCtrl];
        public KeyControl leftMetaKey => keys[(int)Key.LeftMeta]; public KeyControl rightMetaKey => keys[(int)Key.RightMeta];
        public KeyControl f6Key => keys[(int)Key.F6]; public KeyControl f7Key => keys[(int)Key.F7]; public KeyControl f8Key => keys[(int)Key.F8]; public KeyControl f9Key => keys[(int)Key.F9];
        public KeyControl f10Key => keys[(int)Key.F10]; public KeyControl f11Key => keys[(int)Key.F11]; public KeyControl f12Key => keys[(int)Key.F12];
    }

    public class Pointer : InputDevice
    {
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; set; } = new Vector2Control(() => H.position);
        public DeltaControl delta { get; set; } = new DeltaControl(() => H.delta);
    }

    public class Mouse : Pointer
    {
        static Mouse instance;
        public static new Mouse current => instance ??= new Mouse();
        /// <summary>
        /// Only position and leftButton are given a path. Delta, scroll, rightButton and
        /// middleButton keep a null path here, while in the package every control has one.
        /// </summary>
        Mouse() { position.device = delta.device = scroll.device = leftButton.device = rightButton.device = middleButton.device = this; position.path = "/Mouse/position"; leftButton.path = "/Mouse/leftButton"; }
        public ButtonControl leftButton { get; set; } = new ButtonControl(0);
        public ButtonControl rightButton { get; set; } = new ButtonControl(1);
        public ButtonControl middleButton { get; set; } = new ButtonControl(2);
        public DeltaControl scroll { get; set; } = new DeltaControl(() => H.scroll);
    }

    // The host has no gamepad or joystick: current is null, as in Unity without such devices.
    public class Gamepad : InputDevice { public static Gamepad current => null; }
    public class Joystick : InputDevice { public static Joystick current => null; }

    public class InputSettings : ScriptableObject
    {
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }
        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
    }

    public static class InputSystem
    {
        static InputSettings settingsValue;
        public static InputSettings settings { get => settingsValue ??= ScriptableObject.CreateInstance<InputSettings>(); set => settingsValue = value ?? throw new ArgumentNullException(nameof(value)); }
        public static InputEventListener onEvent { get => default; set { } }
        internal static readonly List<Action<InputEventPtr, InputDevice>> listeners = new List<Action<InputEventPtr, InputDevice>>();
        // Runs the onEvent listeners for one host event; true when one of them marked it handled.
        internal static bool Dispatch(InputDevice device)
        {
            if (listeners.Count == 0) return false;
            var ptr = new InputEventPtr(new InputEventPtr.Box());
            foreach (var l in listeners.ToArray()) l(ptr, device);
            return ptr.handled;
        }
    }

    public struct InputBinding { }

    public sealed class InputAction
    {
        readonly List<InputControl> bound = new List<InputControl>();
        public string name { get; }
        public bool enabled { get; private set; }
        public InputAction(string name = null, string binding = null) { this.name = name; if (binding != null) AddBinding(binding); }
        public void AddBinding(string path)
        {
            path = path.Replace("<", "/").Replace(">", "");
            // Only mouse or pointer position, the left and right buttons and keyboard keys
            // resolve. Any other path is silently dropped, unlike in the package. An unknown key
            // name after /Keyboard/ throws ArgumentException from Parse.
            var ctl = path.Equals("/Mouse/position", StringComparison.OrdinalIgnoreCase) || path.Equals("/Pointer/position", StringComparison.OrdinalIgnoreCase) ? Mouse.current.position
                : path.Equals("/Mouse/leftButton", StringComparison.OrdinalIgnoreCase) ? Mouse.current.leftButton
                : path.Equals("/Mouse/rightButton", StringComparison.OrdinalIgnoreCase) ? Mouse.current.rightButton
                : path.StartsWith("/Keyboard/", StringComparison.OrdinalIgnoreCase) ? Keyboard.current[H.Parse(path.Substring(10))] : (InputControl)null;
            if (ctl != null) bound.Add(ctl);
        }
        /// <summary>
        /// Returns an empty array while the action is disabled. The package resolves controls
        /// whether or not the action is enabled.
        /// </summary>
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(enabled ? bound.ToArray() : Array.Empty<InputControl>());
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputAction> actions = new List<InputAction>();
        public InputBinding? bindingMask { get; set; }
        public ReadOnlyArray<InputDevice>? devices { get; set; }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) { var r = CreateInstance<InputActionReference>(); r.action = action; return r; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        readonly int index;
        internal ButtonControl(int index) { this.index = index; }
        protected ButtonControl() { index = -1; }
        public virtual bool isPressed => H.button[index];
        public virtual bool wasPressedThisFrame => H.buttonDownFrame[index] == H.frame && H.frame > 0;
        public virtual bool wasReleasedThisFrame => H.buttonUpFrame[index] == H.frame && H.frame > 0;
        public override float ReadValue() => isPressed ? 1f : 0f;
    }
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
        public override bool isPressed => H.keyDown[(int)keyCode];
        public override bool wasPressedThisFrame => H.keyDownFrame[(int)keyCode] == H.frame && H.frame > 0;
        public override bool wasReleasedThisFrame => H.keyUpFrame[(int)keyCode] == H.frame && H.frame > 0;
    }
    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public override Vector2 ReadValue() => read();
    }
    public class DeltaControl : Vector2Control { internal DeltaControl(Func<Vector2> read) : base(read) { } }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;
        public ReadOnlyArray(TValue[] array) { items = array; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>
    /// Carries only the handled flag, shared through Box so that a listener's write reaches
    /// Dispatch. The package's event pointer also exposes the event type, device id, time and data,
    /// none of which exist here.
    /// </summary>
    public struct InputEventPtr
    {
        internal sealed class Box { public bool handled; }
        readonly Box box;
        internal InputEventPtr(Box box) { this.box = box; }
        public bool handled { get => box != null && box.handled; set { if (box != null) box.handled = value; } }
    }
    // InputSystem.onEvent += / -= add and remove listeners, as in the package.
    public struct InputEventListener
    {
        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback) { if (callback != null) InputSystem.listeners.Add(callback); return default; }
        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback) { InputSystem.listeners.Remove(callback); return default; }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    // Touch simulation from the mouse: the host has no touch screen, so it only keeps its enabled state.
    public class TouchSimulation : MonoBehaviour
    {
        static TouchSimulation inst;
        public static TouchSimulation instance => inst;
        public static void Enable() { if (inst == null) { var go = new GameObject("TouchSimulation"); DontDestroyOnLoad(go); inst = go.AddComponent<TouchSimulation>(); } inst.enabled = true; }
        public static void Disable() { if (inst != null) inst.enabled = false; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Input System UI module: the point and leftClick actions read the host mouse; EventSystem processes pointer events with it.
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        public InputActionAsset actionsAsset { get; set; }
        public InputActionReference point { get; set; }
        public InputActionReference leftClick { get; set; }
        /// <summary>
        /// Builds only the Point and Click actions. The package's default actions also cover move,
        /// submit, cancel, scroll, right click and more.
        /// </summary>
        public void AssignDefaultActions()
        {
            actionsAsset = ScriptableObject.CreateInstance<InputActionAsset>(); actionsAsset.name = "DefaultInputActions";
            var p = new InputAction("Point", "<Mouse>/position"); var c = new InputAction("Click", "<Mouse>/leftButton"); p.Enable(); c.Enable();
            actionsAsset.actions.Add(p); actionsAsset.actions.Add(c); point = InputActionReference.Create(p); leftClick = InputActionReference.Create(c);
        }
        public void UnassignActions() { point?.action?.Disable(); leftClick?.action?.Disable(); point = leftClick = null; actionsAsset = null; }
        void Awake() { if (actionsAsset == null) AssignDefaultActions(); }
    }
}
