// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): GameEvents and its event types.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameEvents
{
    /// <summary>Fired with (offset, nonKrakensbaneOffset) when the floating origin moves the world.</summary>
    public static EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>("onFloatingOriginShift");

    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");

    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);

    private readonly string eventName;
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public EventData(string eventName)
    {
        this.eventName = eventName;
    }

    public void Add(OnEvent evt)
    {
        if (evt != null)
        {
            handlers.Add(evt);
        }
    }

    public void Remove(OnEvent evt)
    {
        handlers.Remove(evt);
    }

    /// <summary>
    /// Calls every handler added (a copy of the list, so handlers may add or remove). A handler's
    /// exception is logged and the others still run.
    /// </summary>
    public void Fire(T1 data0, T2 data1)
    {
        foreach (OnEvent handler in handlers.ToArray())
        {
            try
            {
                handler(data0, data1);
            }
            catch (Exception e)
            {
                Debug.Log("[GameEvents] " + eventName + " handler threw " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}

public class EventVoid
{
    public delegate void OnEvent();

    private readonly string eventName;
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public EventVoid(string eventName)
    {
        this.eventName = eventName;
    }

    public void Add(OnEvent evt)
    {
        if (evt != null)
        {
            handlers.Add(evt);
        }
    }

    public void Remove(OnEvent evt)
    {
        handlers.Remove(evt);
    }

    /// <summary>
    /// Calls every handler added (a copy of the list, so handlers may add or remove). A handler's
    /// exception is logged and the others still run.
    /// </summary>
    public void Fire()
    {
        foreach (OnEvent handler in handlers.ToArray())
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Debug.Log("[GameEvents] " + eventName + " handler threw " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
