// Stand-in for the Unity engine's legacy input: the keys the host presses, down for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new();
        private static readonly HashSet<KeyCode> Queued = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The host: the key goes down on the next frame.</summary>
        internal static void Press(KeyCode key) => Queued.Add(key);

        /// <summary>The host, at the start of each frame.</summary>
        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Queued);
            Queued.Clear();
        }
    }
}
