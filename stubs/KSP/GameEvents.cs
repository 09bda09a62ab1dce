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

/// <summary>The handler list that both event types keep.</summary>
public abstract class StandInEvent<TDelegate> where TDelegate : Delegate
{
    private readonly string eventName;
    private readonly List<TDelegate> handlers = new List<TDelegate>();

    protected StandInEvent(string eventName)
    {
        this.eventName = eventName;
    }

    public void Add(TDelegate evt)
    {
        if (evt != null)
        {
            handlers.Add(evt);
        }
    }

    public void Remove(TDelegate evt)
    {
        handlers.Remove(evt);
    }

    /// <summary>
    /// Calls every handler added (a copy of the list, so handlers may add or remove). A handler's
    /// exception is logged and the others still run.
    /// </summary>
    protected void FireEach(Action<TDelegate> call)
    {
        foreach (TDelegate handler in handlers.ToArray())
        {
            try
            {
                call(handler);
            }
            catch (Exception e)
            {
                Debug.Log("[GameEvents] " + eventName + " handler threw " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}

public class EventData<T1, T2> : StandInEvent<EventData<T1, T2>.OnEvent>
{
    public delegate void OnEvent(T1 data0, T2 data1);

    public EventData(string eventName) : base(eventName) { }

    public void Fire(T1 data0, T2 data1)
    {
        FireEach(handler => handler(data0, data1));
    }
}

public class EventVoid : StandInEvent<EventVoid.OnEvent>
{
    public delegate void OnEvent();

    public EventVoid(string eventName) : base(eventName) { }

    public void Fire()
    {
        FireEach(handler => handler());
    }
}
