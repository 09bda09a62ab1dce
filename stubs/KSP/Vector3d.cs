// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): Vector3d, KSP's double-precision vector.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero
    {
        get { return new Vector3d(0.0, 0.0, 0.0); }
    }

    public double sqrMagnitude
    {
        get { return x * x + y * y + z * z; }
    }

    public double magnitude
    {
        get { return Math.Sqrt(x * x + y * y + z * z); }
    }

    /// <summary>
    /// The unit vector in this direction; a (near-)zero vector (magnitude at most 1e-5) gives zero, never NaN.
    /// </summary>
    public Vector3d normalized
    {
        get
        {
            double m = magnitude;
            if (m > 1e-5)
            {
                return new Vector3d(x / m, y / m, z / m);
            }
            return zero;
        }
    }

    public static double Dot(Vector3d lhs, Vector3d rhs)
    {
        return lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
    }

    public static Vector3d Cross(Vector3d lhs, Vector3d rhs)
    {
        return new Vector3d(
            lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.x * rhs.y - lhs.y * rhs.x);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Vector3d operator *(Vector3d a, double d)
    {
        return new Vector3d(a.x * d, a.y * d, a.z * d);
    }

    public static implicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static implicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }
}
