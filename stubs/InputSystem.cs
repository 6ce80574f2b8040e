// Stand-in for Unity's Input System: the keyboard and its keys. EngineLoop.Press presses a key
// for one frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Escape, Backspace, Insert, Delete, Home, End, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new();

        /// <summary>
        /// Always present here; in Unity this is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new();

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl k) ? k : keys[key] = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}
