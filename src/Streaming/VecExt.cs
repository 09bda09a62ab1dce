/*
 * Casts each component of a Vector3d to float to build a Unity Vector3.
 */
namespace RENMETO.Streaming
{
public static class VecExt
{
    public static UnityEngine.Vector3 ToVector3(this Vector3d v)
    {
        return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
    }
}
}
