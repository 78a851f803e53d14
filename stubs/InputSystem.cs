// Stand-in for Unity's input system: the keyboard, its keys and the bindings of an input action.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
    }

    public sealed class Keyboard
    {
        public static Keyboard current;
        public KeyControl[] allKeys { get; } = Enum.GetValues<Key>().Skip(1).Select(key => new KeyControl(key)).ToArray();
        public KeyControl this[Key key] => allKeys.FirstOrDefault(control => control.keyCode == key);
        public KeyControl f8Key => this[Key.F8];

        // The keys down this frame; against the last frame's, they give presses and releases.
        public void Press(IEnumerable<Key> keys)
        {
            foreach (KeyControl control in allKeys) { control.wasDown = control.isPressed; control.isPressed = keys.Contains(control.keyCode); }
        }
    }

    public struct InputBinding
    {
        public string effectivePath;
    }

    public sealed class InputAction
    {
        public InputBinding[] bindings;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        public readonly Key keyCode;
        public readonly string name, path;
        public bool isPressed;
        internal bool wasDown;
        /// <summary>
        /// Control names are the lower-cased enum name, so Digit1 is "digit1" here, while the Input
        /// System names that control "1".
        /// </summary>
        public KeyControl(Key key) { keyCode = key; name = key.ToString().ToLowerInvariant(); path = "/Keyboard/" + name; }
        public bool wasPressedThisFrame => isPressed && !wasDown;
        public bool wasReleasedThisFrame => wasDown && !isPressed;
    }
}
