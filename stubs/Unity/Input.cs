// Stand-in for the Input System package (Unity.InputSystem): the one keyboard, whose keys the host holds
// for a frame through Engine.Hold.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Key numbers differ from the Input System's: there A is 15, here 7.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Escape, LeftShift, LeftCtrl,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        internal static readonly HashSet<Key> s_hold = new HashSet<Key>();
        internal readonly HashSet<Key> _down = new HashSet<Key>(), _before = new HashSet<Key>();
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Never null here, whereas the Input System gives null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl(this, key);
                return k;
            }
        }
        public KeyControl f6Key => this[Key.F6];

        // the held keys read as pressed for this one frame
        internal static void BeginFrame()
        {
            current._down.Clear();
            current._down.UnionWith(s_hold);
            s_hold.Clear();
        }

        internal static void EndFrame()
        {
            current._before.Clear();
            current._before.UnionWith(current._down);
            current._down.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        private readonly Keyboard _kb;
        private readonly Key _key;
        internal KeyControl(Keyboard kb, Key key) { _kb = kb; _key = key; }
        public bool wasPressedThisFrame => _kb._down.Contains(_key) && !_kb._before.Contains(_key);
    }
}
