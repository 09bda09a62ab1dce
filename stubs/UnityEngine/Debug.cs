// Stand-in for the Unity engine: the log (Debug), Application.OpenURL and the clock (Time).
// The log prints one line per call to standard output and may be used from any thread.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object Gate = new object();

        public static void Log(object message)
        {
            Write("", message);
        }

        public static void LogWarning(object message)
        {
            Write("[WRN] ", message);
        }

        public static void LogError(object message)
        {
            Write("[ERR] ", message);
        }

        /// <summary>Logs an exception caught by the engine (in a message or a coroutine) as one error line.</summary>
        internal static void LogCaught(Exception ex)
        {
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            string line = ex.GetType().Name + ": " + ex.Message;
            string trace = ex.StackTrace;
            if (!string.IsNullOrEmpty(trace))
            {
                int end = trace.IndexOf('\n');
                line += " " + (end >= 0 ? trace.Substring(0, end) : trace).Trim();
            }
            LogError(line.Replace("\r", " ").Replace("\n", " "));
        }

        private static void Write(string prefix, object message)
        {
            string line = prefix + (message == null ? "Null" : message.ToString());
            Print(line);
        }

        /// <summary>Prints a line and hands it to StandInEngine.Logged, one caller at a time.</summary>
        internal static void Print(string line)
        {
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                StandInEngine.RaiseLogged(line);
            }
        }
    }

    public static class Application
    {
        /// <summary>Nothing is opened here: the URL is printed.</summary>
        public static void OpenURL(string url)
        {
            Debug.Print("OpenURL: " + url);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Real seconds since the engine stand-in was first used; runs on whether or not frames run.</summary>
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }

        internal static double RealSeconds { get { return Clock.Elapsed.TotalSeconds; } }

        /// <summary>Game seconds between the start of the previous frame and the start of this one.</summary>
        public static float deltaTime { get; internal set; }

        /// <summary>Game time in seconds at the start of this frame (what WaitForSeconds waits on).</summary>
        public static float time { get { return (float)GameSeconds; } }

        internal static double GameSeconds;

        /// <summary>Frames completed so far; the number of the frame being run.</summary>
        public static int frameCount { get; internal set; }
    }
}
