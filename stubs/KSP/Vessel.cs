// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): Vessel and FlightGlobals.
using System.Collections.Generic;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    /// <summary>The body the vessel is on or around. Settable (stand-in only) for the start program.</summary>
    public CelestialBody mainBody { get; set; }

    /// <summary>Stand-in only: the vessel's latitude in degrees on mainBody.</summary>
    public double latitude;

    /// <summary>Stand-in only: the vessel's longitude in degrees on mainBody.</summary>
    public double longitude;

    /// <summary>Height above sea level in metres.</summary>
    public double altitude;

    public double solarFlux;

    public Vector3d GetWorldPos3D()
    {
        return mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; set; }

    public static List<CelestialBody> Bodies { get; set; }

    public static CelestialBody currentMainBody
    {
        get
        {
            Vessel v = ActiveVessel;
            return v == null ? null : v.mainBody;
        }
    }

    /// <summary>The body in Bodies marked isHomeWorld; null when there is none.</summary>
    public static CelestialBody GetHomeBody()
    {
        List<CelestialBody> bodies = Bodies;
        if (bodies == null)
        {
            return null;
        }
        foreach (CelestialBody body in bodies)
        {
            if (body != null && body.isHomeWorld)
            {
                return body;
            }
        }
        return null;
    }
}
