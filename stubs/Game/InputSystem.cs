// Stand-in for the engine's input package (UnityEngine.InputSystem, .Controls): one keyboard and one mouse whose
// buttons the host holds through InputState; states change at the start of each frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        internal Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None) keys[key] = new KeyControl(key);
        }
        /// <summary>
        /// Always gives the one keyboard here, never null; the engine's Keyboard.current is null
        /// while no keyboard is connected.
        /// </summary>
        public static Keyboard current => InputState.keyboard;
        internal IEnumerable<KeyControl> allKeys => keys.Values;
        // Like the engine, an out-of-range key throws.
        public KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : throw new ArgumentOutOfRangeException(nameof(key));
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
    }

    public class Mouse
    {
        /// <summary>
        /// Always gives the one mouse here, never null; the engine's Mouse.current is null while no
        /// mouse is connected.
        /// </summary>
        public static Mouse current => InputState.mouse;
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
        public ButtonControl backButton { get; } = new ButtonControl("backButton");
        public ButtonControl forwardButton { get; } = new ButtonControl("forwardButton");
        public DeltaControl delta { get; } = new DeltaControl();
        internal ButtonControl[] buttons => new[] { leftButton, rightButton, middleButton, backButton, forwardButton };
    }

    // Stand-in control of the devices for the host and the tests.
    public static class InputState
    {
        internal static readonly Keyboard keyboard = new Keyboard();
        internal static readonly Mouse mouse = new Mouse();
        static Vector2 pendingDelta;

        static InputState()
        {
            Engine.FrameStarted += Step;
            Engine.Resetting += () =>
            {
                pendingDelta = Vector2.zero;
                mouse.delta.value = Vector2.zero;
                foreach (var control in Controls()) control.Release();
            };
        }

        static IEnumerable<ButtonControl> Controls()
        {
            foreach (var key in keyboard.allKeys) yield return key;
            foreach (var button in mouse.buttons) yield return button;
        }

        // control: a Key name (case-insensitive) or a mouse button name (leftButton, rightButton, middleButton, ...).
        public static void Hold(string control, int frames)
        {
            foreach (var button in mouse.buttons)
                if (string.Equals(button.name, control, StringComparison.OrdinalIgnoreCase)) { button.holdFrames = frames; return; }
            if (!Enum.TryParse(control, true, out Key key) || key == Key.None || !Enum.IsDefined(typeof(Key), key))
                throw new ArgumentException("unknown key or button: " + control);
            keyboard[key].holdFrames = frames;
        }

        public static void MoveMouse(float dx, float dy) => pendingDelta = pendingDelta + new Vector2(dx, dy);

        static void Step()
        {
            mouse.delta.value = pendingDelta;
            pendingDelta = Vector2.zero;
            foreach (var control in Controls()) control.Step();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public string name { get; }
        internal int holdFrames;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal ButtonControl(string name) { this.name = name; }

        internal void Step()
        {
            bool before = isPressed;
            isPressed = holdFrames > 0;
            if (holdFrames > 0) holdFrames--;
            wasPressedThisFrame = isPressed && !before;
            wasReleasedThisFrame = before && !isPressed;
        }

        internal void Release() { holdFrames = 0; isPressed = wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) : base(key.ToString()) { keyCode = key; }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class DeltaControl : Vector2Control { }
}
