namespace RENMETO.Streaming
{
    using UnityEngine;

    // Converts a double-precision vector to a Unity single-precision vector.
    public static class VecExt
    {
        public static Vector3 ToVector3(this Vector3d v)
        {
            // Each component is narrowed to float, so values beyond float precision lose their low
            // digits.
            return new Vector3((float)v.x, (float)v.y, (float)v.z);
        }
    }
}
