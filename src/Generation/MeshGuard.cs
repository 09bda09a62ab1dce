using System.Collections.Generic;
using UnityEngine;

namespace RENMETO.Generation
{
    /// <summary>
    /// Geometry sanity checks that catch bad geometry before it reaches a native call,
    /// so that it can be rejected gracefully instead.
    /// </summary>
    internal static class MeshGuard
    {
        /// <summary>
        /// Vertices past ±5000 on any axis fail IsValidLocal; both limits are in local mesh units.
        /// </summary>
        private const float MaxLocal = 5000f;
        /// <summary>
        /// Longest allowed triangle edge; IsValidMesh compares squared edge lengths against its square.
        /// </summary>
        private const float MaxEdge  = 2500f;

        /// <summary>
        /// Rejects NaN, infinite and near-origin points; the 1e-3 bound is on the squared length,
        /// so lengths up to about 0.032 fail.
        /// </summary>
        public static bool IsValidWorld(Vector3d w)
        {
            if (double.IsNaN(w.x) || double.IsNaN(w.y) || double.IsNaN(w.z)) return false;
            if (double.IsInfinity(w.x) || double.IsInfinity(w.y) || double.IsInfinity(w.z)) return false;
            // a zero/denormal point would normalize into a garbage direction
            if (w.sqrMagnitude <= 1e-3) return false;
            return true;
        }

        public static bool IsValidLocal(Vector3 v)
        {
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)) return false;
            if (float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
            return Mathf.Abs(v.x) <= MaxLocal && Mathf.Abs(v.y) <= MaxLocal && Mathf.Abs(v.z) <= MaxLocal;
        }

        /// <summary>
        /// Reused vertex buffer for IsValidMesh, which checks that every vertex is finite and
        /// within ±5 km on each axis, and that every triangle edge is at most 2.5 km long.
        /// </summary>
        private static List<Vector3> scratch = new List<Vector3>(4096);

        public static bool IsValidMesh(Mesh m)
        {
            if (m == null || m.vertexCount <= 0) return false;
            try
            {
                // The buffer is shared static state, so calls must not run on more than one thread
                // at once.
                scratch.Clear();
                m.GetVertices(scratch);
                foreach (Vector3 v in scratch)
                    if (!IsValidLocal(v)) return false;
                // Indices are bounds-checked before indexing; a stray index throws and would
                // otherwise be swallowed as a plain false by the catch.
                int[] tris = m.triangles;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= scratch.Count || b >= scratch.Count || c >= scratch.Count) return false;
                    if ((scratch[a] - scratch[b]).sqrMagnitude > MaxEdge * MaxEdge) return false;
                    if ((scratch[b] - scratch[c]).sqrMagnitude > MaxEdge * MaxEdge) return false;
                    if ((scratch[c] - scratch[a]).sqrMagnitude > MaxEdge * MaxEdge) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks a triangulation of a polygon in the XZ plane. The polygon must have an area of
        /// at least 1, every triangle must index a valid point and be non-degenerate, and the
        /// summed triangle areas must match the polygon's area within 2% (at least 1).
        /// </summary>
        public static bool IsValidTriangulation(List<Vector3> points, List<int> tris)
        {
            // A simple polygon of n points triangulates into exactly n-2 triangles, so any other
            // count fails early.
            if (points == null || points.Count < 3 || tris == null || tris.Count != (points.Count - 2) * 3)
                return false;

            // Shoelace sum over the XZ plane; Y is ignored. For a 2x2 square the sum is 8 and the
            // area 4.
            float polygonArea = 0f;
            for (int i = 0; i < points.Count; ++i)
            {
                Vector3 a = points[i];
                Vector3 b = points[(i + 1) % points.Count];
                polygonArea += a.x * b.z - b.x * a.z;
            }
            polygonArea = Mathf.Abs(polygonArea * 0.5f);
            // Polygons under one square unit are rejected, which also keeps the tolerance below
            // from dominating.
            if (polygonArea < 1.0f) return false;

            float triangleArea = 0f;
            for (int i = 0; i < tris.Count; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a < 0 || b < 0 || c < 0 || a >= points.Count || b >= points.Count || c >= points.Count)
                    return false;
                Vector3 pa = points[a], pb = points[b], pc = points[c];
                float area = Mathf.Abs((pb.x - pa.x) * (pc.z - pa.z) - (pb.z - pa.z) * (pc.x - pa.x)) * 0.5f;
                // Slivers under 0.001 square units fail even when the total would still match.
                if (area < 0.001f) return false;
                triangleArea += area;
            }

            // The tolerance is 2% of the area but never below 1: an area of 10 allows ±1, an area
            // of 500 allows ±10.
            float tolerance = Mathf.Max(1.0f, polygonArea * 0.02f);
            return Mathf.Abs(triangleArea - polygonArea) <= tolerance;
        }
    }
}
