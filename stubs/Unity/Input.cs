// Stand-in for the engine (Unity): the Input System's keyboard and mouse. The host sets device state
// between frames; InputSystem.Update (run by Engine.RunFrame) latches it for the frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Values as in the engine's Key enum.
    public enum Key
    {
        None = 0,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 51, LeftCtrl = 55,
    }

    public static class InputSystem
    {
        public static void Update()
        {
            Keyboard.current.Latch();
            Mouse.current.Latch();
        }
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl();
        }

        public KeyControl this[Key key] => keys[key];
        public ButtonControl ctrlKey => this[Key.LeftCtrl];
        public ButtonControl shiftKey => this[Key.LeftShift];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];

        internal void Latch()
        {
            foreach (KeyControl k in keys.Values) k.Latch();
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();

        private Vector2 pointer;
        private Vector2 wheel;

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        // Stand-in only: the pointer position and the wheel movement the host sets between frames.
        public void SetPosition(Vector2 p) => pointer = p;
        public void SetScroll(Vector2 s) => wheel = s;

        // A scroll lasts one frame; the delta is the movement since the last update.
        internal void Latch()
        {
            leftButton.Latch();
            rightButton.Latch();
            delta.value = pointer - position.value;
            position.value = pointer;
            scroll.value = wheel;
            wheel = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool state;
        private bool now;
        private bool before;

        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
        public bool wasReleasedThisFrame => !now && before;

        // Stand-in only: the device state the host sets between frames.
        public void SetPressed(bool pressed) => state = pressed;

        internal void Latch()
        {
            before = now;
            now = state;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl() { }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}
