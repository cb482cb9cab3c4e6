// Stand-in for the Unity Input System (UnityEngine.InputSystem, UnityEngine.InputSystem.Controls): one keyboard whose keys the host sets each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class Keyboard
    {
        public static Keyboard current;
        private readonly Dictionary<Key, KeyControl> keys = Enum.GetValues<Key>().Where(k => k != Key.None)
            .ToDictionary(k => k, k => new KeyControl(k));
        public IEnumerable<KeyControl> allKeys => keys.Values;
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl this[Key key] => keys[key];

        /// <summary>
        /// A frame's key states: the keys in down are held, the rest are up. A key went down this
        /// frame when it was up in the frame before.
        /// </summary>
        public void Update(ICollection<Key> down)
        {
            foreach (var control in keys.Values)
            {
                bool pressed = down.Contains(control.keyCode);
                control.wasPressedThisFrame = pressed && !control.isPressed;
                control.isPressed = pressed;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        public KeyControl(Key key) { keyCode = key; name = char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1); }
        public Key keyCode { get; }
        public string name { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}
