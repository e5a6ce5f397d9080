// Stand-in for Unity's Input System: devices whose state the host sets; "this frame" flags latch at frame end.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // Controls changed since the last latch.
    internal static partial class InputState
    {
        internal static readonly List<ButtonControl> s_Dirty = new List<ButtonControl>();

        internal static void Latch()
        {
            foreach (ButtonControl b in s_Dirty) b.m_Down = false;
            s_Dirty.Clear();
        }
    }

    public partial class ButtonControl
    {
        internal bool m_Pressed, m_Down;

        public bool isPressed => m_Pressed;
        // A press since the last frame end; a tap within one gap still counts.
        public bool wasPressedThisFrame => m_Down;

        // Host side.
        public void Set(bool pressed)
        {
            if (pressed == m_Pressed) return;
            m_Pressed = pressed;
            if (pressed) m_Down = true;
            InputState.s_Dirty.Add(this);
        }
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public partial class Vector2Control
    {
        private Vector2 m_Value;

        public Vector2 ReadValue() { return m_Value; }
        public void Set(Vector2 value) { m_Value = value; }
    }

    public partial class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; set; }

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out KeyControl k))
                {
                    k = new KeyControl { keyCode = key };
                    m_Keys[key] = k;
                }
                return k;
            }
        }
    }

    public partial class Gamepad
    {
        public static Gamepad current { get; set; }

        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public Vector2Control dpad { get; } = new Vector2Control();
        public Vector2Control leftStick { get; } = new Vector2Control();
    }

    // An action is pressed through its one button; the host presses it with Set.
    public partial class InputAction
    {
        private readonly ButtonControl m_Button = new ButtonControl();

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        /// <summary>
        /// Actions start enabled in this stub and have no Enable or Disable call. A new Unity
        /// InputAction starts disabled until Enable is called on it.
        /// </summary>
        public bool enabled { get; private set; } = true;

        public bool IsPressed() { return enabled && m_Button.isPressed; }
        public bool WasPerformedThisFrame() { return enabled && m_Button.wasPressedThisFrame; }

        public void Set(bool pressed) { m_Button.Set(pressed); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : UnityEngine.MonoBehaviour
    {
    }
}
