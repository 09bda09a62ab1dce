// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): CelestialBody, PQS, PQ and Sun.
// A body is a sphere that does not rotate, with its north pole on +Y (KSP's convention).
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    /// <summary>Stand-in only: the body's sea-level radius in metres, set by the start program.</summary>
    public double Radius;

    /// <summary>Stand-in only: marks the home body that FlightGlobals.GetHomeBody returns.</summary>
    public bool isHomeWorld;

    public PQS pqsController;

    public bool isStar;

    /// <summary>World position of the body's centre. Settable (stand-in only) for the start program.</summary>
    public Vector3d position { get; set; }

    /// <summary>
    /// Unit vector from the centre towards (lat, lon) in degrees: (cos lat cos lon, sin lat, cos lat sin lon).
    /// </summary>
    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        double latRad = lat * Math.PI / 180.0;
        double lonRad = lon * Math.PI / 180.0;
        double cosLat = Math.Cos(latRad);
        return new Vector3d(cosLat * Math.Cos(lonRad), Math.Sin(latRad), cosLat * Math.Sin(lonRad));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return position + GetRelSurfaceNVector(lat, lon) * (Radius + alt);
    }

    /// <summary>Latitude in degrees of a world position (the inverse of GetWorldSurfacePosition).</summary>
    public double GetLatitude(Vector3d pos)
    {
        Vector3d r = pos - position;
        double horizontal = Math.Sqrt(r.x * r.x + r.z * r.z);
        return Math.Atan2(r.y, horizontal) * 180.0 / Math.PI;
    }

    /// <summary>Longitude in degrees, in (-180, 180], of a world position.</summary>
    public double GetLongitude(Vector3d pos)
    {
        Vector3d r = pos - position;
        return Math.Atan2(r.z, r.x) * 180.0 / Math.PI;
    }
}

/// <summary>The body's terrain: a plain sphere of the given radius.</summary>
public class PQS : MonoBehaviour
{
    public double radius;

    public PQ[] quads;

    /// <summary>Absolute distance from the body's centre to the terrain along the radial: the radius everywhere.</summary>
    public double GetSurfaceHeight(Vector3d radialVector)
    {
        return radius;
    }
}

/// <summary>One terrain quad of a PQS quad tree.</summary>
public class PQ : MonoBehaviour
{
    public MeshRenderer meshRenderer;

    public PQ[] subNodes;
}

public class Sun : MonoBehaviour
{
    /// <summary>The last Sun component created; null until one is.</summary>
    public static Sun Instance { get; private set; }

    public CelestialBody sun;

    private void Awake()
    {
        Instance = this;
    }
}
