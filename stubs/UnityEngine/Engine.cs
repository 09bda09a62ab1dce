// Stand-in for the Unity engine: the player loop. StandInEngine (stand-in only) is what the start program and the
// tests drive: it runs frames (Start, Update, coroutines, OnGUI, destruction), changes scene and resets the world.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class StandInEngine
    {
        private const double FrameSeconds = 1.0 / 50.0;

        /// <summary>The message methods a MonoBehaviour type has (null where it has none).</summary>
        private sealed class Messages
        {
            public MethodInfo Awake, Start, Update, OnGUI, OnDestroy;
        }

        private static readonly Dictionary<Type, Messages> MessageCache = new Dictionary<Type, Messages>();
        private static readonly List<GameObject> Roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> MarkedForDestroy = new List<Object>();
        private static readonly HashSet<Object> MarkedSet = new HashSet<Object>();
        private static readonly List<KeyValuePair<Object, double>> DelayedDestroy = new List<KeyValuePair<Object, double>>();
        private static double lastFrameStart = -1.0;

        /// <summary>True while Frame() runs.</summary>
        internal static bool InFrame { get; private set; }

        /// <summary>Raised with each log line as it is printed (from whichever thread logged it).</summary>
        public static event Action<string> Logged;

        internal static void RaiseLogged(string line)
        {
            Action<string> handler = Logged;
            if (handler != null) handler(line);
        }

        /// <summary>The live GameObjects, parents before their children.</summary>
        public static IEnumerable<GameObject> AllGameObjects
        {
            get
            {
                List<GameObject> all = new List<GameObject>();
                foreach (GameObject root in Roots.ToArray()) Collect(root.transform, all);
                return all;
            }
        }

        private static void Collect(Transform t, List<GameObject> all)
        {
            if (!t.gameObject.StandInDestroyed) all.Add(t.gameObject);
            foreach (Transform child in t.Children) Collect(child, all);
        }

        internal static void AddRoot(GameObject go)
        {
            Roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            int i = Roots.LastIndexOf(go);
            if (i >= 0) Roots.RemoveAt(i);
        }

        /// <summary>A MonoBehaviour was added to a GameObject: Awake runs now; Start waits for the next frame.</summary>
        internal static void Added(MonoBehaviour behaviour)
        {
            Messages m = MessagesOf(behaviour.GetType());
            if (m.Start != null || m.Update != null || m.OnGUI != null) Behaviours.Add(behaviour);
            Send(behaviour, m.Awake);
        }

        private static Messages MessagesOf(Type type)
        {
            Messages m;
            if (MessageCache.TryGetValue(type, out m)) return m;
            m = new Messages
            {
                Awake = FindMessage(type, "Awake"),
                Start = FindMessage(type, "Start"),
                Update = FindMessage(type, "Update"),
                OnGUI = FindMessage(type, "OnGUI"),
                OnDestroy = FindMessage(type, "OnDestroy"),
            };
            MessageCache[type] = m;
            return m;
        }

        /// <summary>The most derived parameterless instance method of that name, of any access, below MonoBehaviour.</summary>
        private static MethodInfo FindMessage(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged and the caller goes on.</summary>
        private static void Send(MonoBehaviour behaviour, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (Exception ex)
            {
                Debug.LogCaught(ex);
            }
        }

        private static bool Runs(MonoBehaviour b)
        {
            return !b.StandInDestroyed && (object)b.gameObject != null && !b.gameObject.StandInDestroyed
                && b.gameObject.ActiveInHierarchy;
        }

        /// <summary>
        /// One frame: Start (once) then Update on each live, active MonoBehaviour that existed when the frame began;
        /// the coroutine step; the OnGUI pass; the destruction of what was marked; the end of the input frame;
        /// then Time.frameCount goes up by one.
        /// </summary>
        public static void Frame()
        {
            double now = Time.RealSeconds;
            double delta = lastFrameStart < 0.0 ? FrameSeconds : now - lastFrameStart;
            lastFrameStart = now;
            Time.deltaTime = (float)delta;
            Time.GameSeconds += delta;
            InFrame = true;
            try
            {
                MonoBehaviour[] present = Behaviours.ToArray();
                foreach (MonoBehaviour b in present)
                {
                    if (b.StandInStarted || !Runs(b)) continue;
                    b.StandInStarted = true;
                    Send(b, MessagesOf(b.GetType()).Start);
                }
                foreach (MonoBehaviour b in present)
                {
                    if (!b.StandInStarted || !Runs(b)) continue;
                    Send(b, MessagesOf(b.GetType()).Update);
                }

                Scheduler.Step();

                StandInGUI.BeginPass();
                try
                {
                    foreach (MonoBehaviour b in Behaviours.ToArray())
                    {
                        if (!b.StandInStarted || !Runs(b)) continue;
                        Send(b, MessagesOf(b.GetType()).OnGUI);
                    }
                }
                finally
                {
                    StandInGUI.EndPass();
                }

                DestroyMarked();
                StandInInput.EndFrame();
            }
            finally
            {
                InFrame = false;
                Time.frameCount++;
            }
        }

        /// <summary>Runs frames for that many real seconds, at about 50 frames a second.</summary>
        public static void Run(double seconds)
        {
            double end = Time.RealSeconds + seconds;
            while (Time.RealSeconds < end) PacedFrame();
        }

        /// <summary>Runs frames (about 50 a second) until done() is true or the timeout passes; returns done().</summary>
        public static bool RunUntil(Func<bool> done, double timeoutSeconds)
        {
            double end = Time.RealSeconds + timeoutSeconds;
            while (!done() && Time.RealSeconds < end) PacedFrame();
            return done();
        }

        private static void PacedFrame()
        {
            double start = Time.RealSeconds;
            Frame();
            int sleepMs = (int)Math.Ceiling((start + FrameSeconds - Time.RealSeconds) * 1000.0);
            if (sleepMs > 0) Thread.Sleep(sleepMs);
        }

        /// <summary>A scene change: every root GameObject not kept by DontDestroyOnLoad is destroyed now.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject root in Roots.ToArray())
            {
                if (!root.StandInKeepOnLoad) DestroyNow(root);
            }
        }

        /// <summary>
        /// For tests: destroys every GameObject now (OnDestroy runs), and at once whatever was marked or delayed for
        /// destruction (also by those OnDestroy calls); drops all coroutines and the main camera, so the next test
        /// starts from an empty world. The clocks keep running.
        /// </summary>
        public static void Reset()
        {
            // A few rounds, in case OnDestroy creates or marks objects of its own.
            for (int round = 0; round < 10; round++)
            {
                foreach (GameObject root in Roots.ToArray()) DestroyNow(root);
                DestroyMarked(true);
                if (Roots.Count == 0) break;
            }
            Roots.Clear();
            Behaviours.Clear();
            MarkedForDestroy.Clear();
            MarkedSet.Clear();
            DelayedDestroy.Clear();
            Scheduler.Clear();
            Camera.main = null;
        }

        internal static void MarkForDestroy(Object obj, double delaySeconds)
        {
            if (obj == null) return;
            if (delaySeconds > 0.0)
            {
                DelayedDestroy.Add(new KeyValuePair<Object, double>(obj, Time.GameSeconds + delaySeconds));
                return;
            }
            if (MarkedSet.Add(obj)) MarkedForDestroy.Add(obj);
        }

        /// <summary>
        /// End of frame: destroys the delayed ones now due (all of them when everyNow is set) and what was marked,
        /// including what that destruction marks in turn.
        /// </summary>
        private static void DestroyMarked(bool everyNow = false)
        {
            for (int i = DelayedDestroy.Count - 1; i >= 0; i--)
            {
                if (!everyNow && DelayedDestroy[i].Value > Time.GameSeconds) continue;
                MarkForDestroy(DelayedDestroy[i].Key, 0.0);
                DelayedDestroy.RemoveAt(i);
            }
            while (MarkedForDestroy.Count > 0)
            {
                Object[] batch = MarkedForDestroy.ToArray();
                MarkedForDestroy.Clear();
                MarkedSet.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.StandInDestroyed) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go, true);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not allowed; destroy its GameObject instead.");
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                if ((object)component.gameObject != null) component.gameObject.Components.Remove(component);
            }
            else
            {
                obj.StandInDestroyed = true;
            }
        }

        /// <summary>OnDestroy on its MonoBehaviours, then its children the same way; then all are marked destroyed.</summary>
        private static void DestroyGameObject(GameObject go, bool detach)
        {
            if (go.StandInDestroyed) return;
            foreach (Component c in go.Components.ToArray())
            {
                if (!(c is Transform)) DestroyComponent(c);
            }
            foreach (Transform child in go.transform.Children.ToArray())
            {
                DestroyGameObject(child.gameObject, false);
            }
            if (detach) go.transform.Detach();
            go.transform.Children.Clear();
            go.transform.StandInDestroyed = true;
            go.Components.Clear();
            go.StandInDestroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.StandInDestroyed) return;
            MonoBehaviour b = c as MonoBehaviour;
            if ((object)b != null)
            {
                Send(b, MessagesOf(b.GetType()).OnDestroy);
                Scheduler.StopAll(b);
                Behaviours.Remove(b);
            }
            c.StandInDestroyed = true;
        }
    }
}
