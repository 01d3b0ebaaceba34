// Stand-in for the Input System package (UnityEngine.InputSystem): Keyboard.current whose key states the host sets.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        static Keyboard s_Current;
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        readonly List<Key> tapped = new List<Key>();

        // Created on first use; from then on its per-frame flags are cleared after every StubEngine frame.
        public static Keyboard current
        {
            get
            {
                if (s_Current == null)
                {
                    s_Current = new Keyboard();
                    StubEngine.AfterFrame += s_Current.StubEndFrame;
                }
                return s_Current;
            }
        }

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(key);
                return k;
            }
        }

        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];

        // Host side. Press: held from now on, and wasPressedThisFrame during the next frame.
        public void StubPress(Key key) => this[key].StubSet(true);

        // Release: not held from now on, and wasReleasedThisFrame during the next frame.
        public void StubRelease(Key key) => this[key].StubSet(false);

        // Tap: pressed for the next frame, released after it (wasReleasedThisFrame in the frame after).
        public void StubTap(params Key[] keys)
        {
            foreach (var k in keys) { StubPress(k); if (!tapped.Contains(k)) tapped.Add(k); }
        }

        // Every key up with no "this frame" flags (StubEngine.Reset leaves the keyboard alone; tests call this).
        public void StubReset()
        {
            tapped.Clear();
            foreach (var k in keys.Values) k.StubResetState();
        }

        void StubEndFrame()
        {
            foreach (var k in keys.Values) k.StubClearFrame();
            foreach (var k in tapped) StubRelease(k);
            tapped.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void StubSet(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) wasPressedThisFrame = true; else wasReleasedThisFrame = true;
        }

        internal void StubResetState()
        {
            isPressed = false;
            StubClearFrame();
        }

        internal void StubClearFrame()
        {
            wasPressedThisFrame = false;
            wasReleasedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public KeyControl(Key key) { keyCode = key; }
    }
}
