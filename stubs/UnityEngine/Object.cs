// Stand-in for the Unity engine: the object model (Object with its destroyed-equals-null comparison,
// GameObject, Component, Behaviour, MonoBehaviour). Destroy is carried out at the end of the frame by StandInEngine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string nameValue = "";

        /// <summary>Set once the object has been destroyed; from then on it compares equal to null.</summary>
        internal bool StandInDestroyed;

        public string name
        {
            get { return GetNameCore(); }
            set { SetNameCore(value); }
        }

        internal virtual string GetNameCore()
        {
            return nameValue;
        }

        internal virtual void SetNameCore(string value)
        {
            nameValue = value;
        }

        /// <summary>Marks the object for destruction at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            StandInEngine.MarkForDestroy(obj, 0.0);
        }

        /// <summary>Marks the object for destruction at the end of the frame in which t seconds of game time have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            StandInEngine.MarkForDestroy(obj, t);
        }

        /// <summary>Keeps the object's root GameObject when StandInEngine.UnloadScene changes the scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null)
            {
                Component c = target as Component;
                if ((object)c != null) go = c.gameObject;
            }
            if (go == null) return;
            go.transform.Root.gameObject.StandInKeepOnLoad = true;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.StandInDestroyed;
            bool yNull = (object)y == null || y.StandInDestroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly Transform transformValue;
        private bool active = true;

        /// <summary>The components in the order they were added; the Transform comes first.</summary>
        internal readonly List<Component> Components = new List<Component>();

        /// <summary>Set by DontDestroyOnLoad on a root: kept by StandInEngine.UnloadScene.</summary>
        internal bool StandInKeepOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transformValue = new Transform();
            transformValue.Attach(this);
            Components.Add(transformValue);
            StandInEngine.AddRoot(this);
        }

        public Transform transform { get { return transformValue; } }

        public bool activeSelf { get { return active; } }

        public int layer { get; set; }

        /// <summary>Active itself and every parent active.</summary>
        internal bool ActiveInHierarchy
        {
            get
            {
                for (Transform t = transformValue; (object)t != null; t = t.parent)
                {
                    if (!t.gameObject.active) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        /// <summary>The first live, active GameObject with this name, or null.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in StandInEngine.AllGameObjects)
            {
                if (go.name == name && go.ActiveInHierarchy) return go;
            }
            return null;
        }

        /// <summary>Adds a component; a MonoBehaviour's Awake runs before this returns.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.Attach(this);
            Components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if ((object)behaviour != null) StandInEngine.Added(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T found) return found;
            }
            return default(T);
        }

        /// <summary>Components of type T on this object and all its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.active) return;
            foreach (Component c in go.Components)
            {
                if (c is T t) found.Add(t);
            }
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go)
        {
            owner = go;
        }

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return (object)owner == null ? null : owner.transform; } }

        internal override string GetNameCore()
        {
            return (object)owner == null ? base.GetNameCore() : owner.name;
        }

        internal override void SetNameCore(string value)
        {
            if ((object)owner == null) base.SetNameCore(value);
            else owner.name = value;
        }

        public T GetComponent<T>()
        {
            return (object)owner == null ? default(T) : owner.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return (object)owner == null ? new T[0] : owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Set by the frame loop once Start has run.</summary>
        internal bool StandInStarted;

        /// <summary>Runs the routine up to its first yield now; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Scheduler.Start(this, routine);
        }

        /// <summary>Stops that coroutine only; coroutines it started go on.</summary>
        public void StopCoroutine(Coroutine routine)
        {
            Scheduler.Stop(routine);
        }
    }
}
