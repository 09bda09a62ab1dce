// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): GUI and GUILayout.
// Nothing is drawn. Each OnGUI pass records the windows and the controls drawn in them; StandInGUI
// queues clicks and text for the next pass and prints the last one.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin currentSkin = StandInGUI.DefaultSkin;

        /// <summary>The skin in use; setting null goes back to the default skin.</summary>
        public static GUISkin skin
        {
            get { return currentSkin; }
            set { currentSkin = value ?? StandInGUI.DefaultSkin; }
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            StandInGUI.DrawWindow(id, func, text);
            return clientRect;
        }

        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            StandInGUI.DrawWindow(id, func, text);
            return screenRect;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            bool clicked = StandInGUI.TakeClick(text);
            StandInGUI.Add("Button", text, null);
            return clicked;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (StandInGUI.TakeClick(text)) value = !value;
            StandInGUI.Add("Toggle", text, value);
            return value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            text = StandInGUI.TakeText(text);
            StandInGUI.Add("TextField", text, null);
            return text;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            StandInGUI.Add("Label", text, null);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGUI.Add("Label", text, null);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }
    }

    /// <summary>One window or control drawn in an OnGUI pass.</summary>
    public sealed class GUIRecord
    {
        /// <summary>Title of the window the control was drawn in; null for a window entry and for controls outside windows.</summary>
        public string Window;
        /// <summary>"Window", "Label", "Button", "Toggle" or "TextField".</summary>
        public string Kind;
        /// <summary>The title, label or button text, or the text field's value.</summary>
        public string Text;
        /// <summary>A toggle's state as returned to the caller; null for other kinds.</summary>
        public bool? State;
    }

    /// <summary>
    /// Stand-in only: records each OnGUI pass and plays the player's clicks and typing into the next one.
    /// Clicks and texts are queued first in, first out; each pass takes at most one of each.
    /// </summary>
    public static class StandInGUI
    {
        private sealed class Click
        {
            public string Text;
            public int Match;
            public int Seen;
        }

        internal static readonly GUISkin DefaultSkin = new GUISkin();

        private static readonly Queue<Click> queuedClicks = new Queue<Click>();
        private static readonly Queue<string> queuedTexts = new Queue<string>();
        private static Click activeClick;
        private static string activeText;
        private static List<GUIRecord> current = new List<GUIRecord>();
        private static IReadOnlyList<GUIRecord> lastPass = new List<GUIRecord>().AsReadOnly();
        private static string currentWindow;

        /// <summary>
        /// On the next pass, the match-th Button or Toggle (1-based, in drawing order over the whole pass) whose
        /// text equals <paramref name="text"/> (leading and trailing spaces ignored) is clicked: the Button returns
        /// true, the Toggle returns its flipped value. A click that finds no control is dropped with a warning.
        /// </summary>
        public static void QueueClick(string text, int match = 1)
        {
            queuedClicks.Enqueue(new Click { Text = text ?? "", Match = match });
        }

        /// <summary>On the next pass, the first TextField drawn returns <paramref name="value"/> instead of its text.</summary>
        public static void QueueText(string value)
        {
            queuedTexts.Enqueue(value ?? "");
        }

        /// <summary>The records of the last completed pass, in drawing order.</summary>
        public static IReadOnlyList<GUIRecord> LastPass
        {
            get { return lastPass; }
        }

        /// <summary>The last completed pass as text, one line per record, controls indented under their window.</summary>
        public static string Print()
        {
            var sb = new StringBuilder();
            foreach (GUIRecord r in lastPass)
            {
                if (sb.Length > 0) sb.Append('\n');
                if (r.Window != null) sb.Append("  ");
                sb.Append('[').Append(r.Kind).Append("] ");
                string text = (r.Text ?? "").Trim();
                if (r.Kind == "TextField") sb.Append('"').Append(r.Text ?? "").Append('"');
                else sb.Append(text);
                if (r.State.HasValue) sb.Append(" = ").Append(r.State.Value ? "True" : "False");
            }
            return sb.ToString();
        }

        /// <summary>Clears queued clicks and texts and the recorded passes.</summary>
        public static void Reset()
        {
            queuedClicks.Clear();
            queuedTexts.Clear();
            activeClick = null;
            activeText = null;
            current = new List<GUIRecord>();
            lastPass = new List<GUIRecord>().AsReadOnly();
            currentWindow = null;
        }

        internal static void BeginPass()
        {
            current = new List<GUIRecord>();
            currentWindow = null;
            activeClick = queuedClicks.Count > 0 ? queuedClicks.Dequeue() : null;
            activeText = queuedTexts.Count > 0 ? queuedTexts.Dequeue() : null;
        }

        internal static void EndPass()
        {
            if (activeClick != null)
            {
                Debug.LogWarning("[StandIn] no control '" + activeClick.Text + "' #" + activeClick.Match);
                activeClick = null;
            }
            if (activeText != null)
            {
                Debug.LogWarning("[StandIn] no text field for \"" + activeText + "\"");
                activeText = null;
            }
            lastPass = current.AsReadOnly();
            current = new List<GUIRecord>();
            currentWindow = null;
        }

        internal static void DrawWindow(int id, GUI.WindowFunction func, string title)
        {
            Add("Window", title, null);
            string outer = currentWindow;
            currentWindow = title ?? "";
            try
            {
                if (func != null) func(id);
            }
            finally
            {
                currentWindow = outer;
            }
        }

        internal static void Add(string kind, string text, bool? state)
        {
            current.Add(new GUIRecord
            {
                Window = kind == "Window" ? null : currentWindow,
                Kind = kind,
                Text = text,
                State = state
            });
        }

        /// <summary>True if the queued click of this pass is meant for this control (called once per Button or Toggle).</summary>
        internal static bool TakeClick(string text)
        {
            if (activeClick == null) return false;
            if (!string.Equals((text ?? "").Trim(), activeClick.Text.Trim(), StringComparison.Ordinal)) return false;
            activeClick.Seen++;
            if (activeClick.Seen != activeClick.Match) return false;
            activeClick = null;
            return true;
        }

        /// <summary>The queued text of this pass for the first TextField drawn, else the field's own text.</summary>
        internal static string TakeText(string text)
        {
            if (activeText == null) return text;
            string value = activeText;
            activeText = null;
            return value;
        }
    }
}
