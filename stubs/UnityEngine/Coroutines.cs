// Stand-in for the Unity engine: coroutines (YieldInstruction, WaitForSeconds, Coroutine, AsyncOperation) and the
// scheduler that StandInEngine.Frame steps once a frame, after the Updates.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// <summary>Resumes the coroutine once this many seconds of game time (Time.time) have passed.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>An asynchronous engine operation; a coroutine that yields it resumes once isDone is true.</summary>
    public class AsyncOperation : YieldInstruction
    {
        // May be set from another thread.
        private volatile bool done;

        public bool isDone
        {
            get { return done; }
            protected internal set { done = value; }
        }
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run inline) and what it waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Iterators = new Stack<IEnumerator>();
        internal bool Finished;
        internal object WaitingFor;
        internal double ResumeAt;
        /// <summary>The frame in which it last yielded; it is not resumed again in that frame.</summary>
        internal int YieldedInFrame;
        /// <summary>Coroutines that yielded this one and wait for it to finish.</summary>
        internal readonly List<Coroutine> Waiters = new List<Coroutine>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Iterators.Push(routine);
        }
    }

    /// <summary>
    /// The coroutine scheduler. A yielded null or any unknown object resumes on the next frame; WaitForSeconds after
    /// that much game time; a Coroutine once it has finished (at once if it finishes during the coroutine step,
    /// otherwise at the next step); an AsyncOperation once isDone; an IEnumerator runs nested in place, and the
    /// outer one goes on when it ends. An exception ends the coroutine and is logged.
    /// Stopped coroutines, and those whose MonoBehaviour is destroyed, are dropped without Dispose(): their iterators'
    /// finally blocks do not run (as the engine is generally understood to behave).
    /// </summary>
    internal static class Scheduler
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            Running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            End(c, false);
        }

        /// <summary>Ends the coroutines of a destroyed MonoBehaviour.</summary>
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Running)
            {
                if ((object)c.Owner == (object)owner) End(c, false);
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine c in Running.ToArray()) End(c, false);
            Running.Clear();
        }

        /// <summary>Resumes every coroutine whose wait is over (those that yielded in an earlier frame).</summary>
        internal static void Step()
        {
            foreach (Coroutine c in Running.ToArray())
            {
                if (c.Finished) continue;
                if ((object)c.Owner != null && c.Owner.StandInDestroyed)
                {
                    End(c, false);
                    continue;
                }
                if (c.YieldedInFrame >= Time.frameCount || !Ready(c)) continue;
                Advance(c);
            }
            Running.RemoveAll(c => c.Finished);
        }

        private static bool Ready(Coroutine c)
        {
            object w = c.WaitingFor;
            if (w == null) return true;
            if (w is WaitForSeconds) return Time.GameSeconds >= c.ResumeAt;
            if (w is Coroutine other) return other.Finished;
            if (w is AsyncOperation op) return op.isDone;
            return true;
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Advance(Coroutine c)
        {
            while (!c.Finished)
            {
                IEnumerator top = c.Iterators.Peek();
                bool more;
                object current = null;
                try
                {
                    more = top.MoveNext();
                    if (more) current = top.Current;
                }
                catch (Exception ex)
                {
                    Debug.LogCaught(ex);
                    End(c, true);
                    return;
                }
                // StopCoroutine may have been called on this coroutine while it ran.
                if (c.Finished) return;
                if (!more)
                {
                    c.Iterators.Pop();
                    if (c.Iterators.Count == 0)
                    {
                        End(c, true);
                        return;
                    }
                    continue;
                }
                if (current is IEnumerator nested)
                {
                    c.Iterators.Push(nested);
                    continue;
                }
                c.WaitingFor = current;
                c.YieldedInFrame = StandInEngine.InFrame ? Time.frameCount : Time.frameCount - 1;
                if (current is WaitForSeconds wait) c.ResumeAt = Time.GameSeconds + wait.Seconds;
                if (current is Coroutine other && !other.Finished) other.Waiters.Add(c);
                return;
            }
        }

        /// <summary>Marks the coroutine finished; on a normal end, waiters that yielded in an earlier frame resume now.</summary>
        private static void End(Coroutine c, bool resumeWaiters)
        {
            if (c.Finished) return;
            c.Finished = true;
            c.Iterators.Clear();
            c.WaitingFor = null;
            Coroutine[] waiters = c.Waiters.ToArray();
            c.Waiters.Clear();
            if (!resumeWaiters || !StandInEngine.InFrame) return;
            foreach (Coroutine w in waiters)
            {
                if (w.Finished || (object)w.WaitingFor != (object)c || w.YieldedInFrame >= Time.frameCount) continue;
                if ((object)w.Owner != null && w.Owner.StandInDestroyed) continue;
                Advance(w);
            }
        }
    }
}
