// Stand-in for the Unity engine's keyboard input: Input and KeyCode.
// StandInInput holds keys down and presses keys for one frame on the player's behalf.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keys the mod reads (the numbers are the engine's).</summary>
    public enum KeyCode
    {
        F9 = 290,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        /// <summary>True while the key is held, and in the frame of a one-frame press.</summary>
        public static bool GetKey(KeyCode key)
        {
            return StandInInput.IsHeld(key) || StandInInput.IsPressed(key);
        }

        /// <summary>True only in the frame the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return StandInInput.IsPressed(key);
        }
    }

    /// <summary>Stand-in only: the player's keyboard.</summary>
    public static class StandInInput
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>Holds the key down until Release: GetKey is true.</summary>
        public static void Hold(KeyCode k)
        {
            held.Add(k);
        }

        public static void Release(KeyCode k)
        {
            held.Remove(k);
        }

        /// <summary>
        /// Presses the key for one frame: GetKeyDown and GetKey are true from now until the end of the next
        /// frame (meant to be called between frames).
        /// </summary>
        public static void Press(KeyCode k)
        {
            pressed.Add(k);
        }

        /// <summary>Releases every key and drops pending presses.</summary>
        public static void Reset()
        {
            held.Clear();
            pressed.Clear();
        }

        /// <summary>Called by the frame loop at the end of each frame: one-frame presses are over.</summary>
        internal static void EndFrame()
        {
            pressed.Clear();
        }

        internal static bool IsHeld(KeyCode k)
        {
            return held.Contains(k);
        }

        internal static bool IsPressed(KeyCode k)
        {
            return pressed.Contains(k);
        }
    }
}
