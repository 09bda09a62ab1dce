/*
 * Turns a parking footprint of latitude/longitude pairs into a flat lot mesh, parented under a
 * terrain tile, with painted bay lines as a child object. BuildLocal projects each coordinate onto
 * the body's terrain and lifts it slightly. It converts the points to tile-local space and runs a
 * series of shape and size checks, rejecting the whole lot if any fails. It then ear-clips the
 * outline into the surface mesh and lays out rows of stall lines in a frame aligned with the
 * longest edge. Both materials are built once, shared by every lot, and released only by Cleanup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENMETO.Core;
using RENMETO.Data;

namespace RENMETO.Generation
{
    public static class ParkingLotMeshBuilder
    {
        private const float LotLift = 0.50f;
        private const float MarkingLift = 0.55f;
        private const float MarkingWidth = 0.16f;
        private const float MaxLotSpan = 320f;
        private const float MaxLotArea = 80000f;
        /// <summary>
        /// Lazily created and shared by all lots built until Cleanup nulls them, so the template
        /// passed to the first BuildLocal call decides the lot material for every later lot.
        /// </summary>
        private static Material lotMat, markingMat;
        private const float MarkingAboveSurface = 0.05f;

        /// <summary>
        /// Compares by reference against the cached marking material, so it returns false before
        /// any markings have been built and again after Cleanup.
        /// </summary>
        internal static bool IsMarkingMaterial(Material m)
        {
            return m != null && markingMat != null && m == markingMat;
        }

        /// <summary>
        /// Returns null whenever the footprint cannot become a valid lot; on success returns the
        /// lot object, which gets a "markings" child only if the bay-line mesh could be built and
        /// validated.
        /// </summary>
        public static GameObject BuildLocal(ParkingData pd, Transform tileRoot, CelestialBody body,
                                            Material templateMat)
        {
            if (pd == null || pd.footprint == null || pd.footprint.Count < 3) return null;
            if (tileRoot == null || body == null) return null;

            // Lots whose parking tag marks them as underground, multi-storey, rooftop or
            // street-side are skipped entirely; the comparison is case-insensitive, and a null tag
            // value counts as no match.
            if (pd.tags != null && pd.tags.TryGetValue("parking", out string kind))
            {
                kind = kind == null ? "" : kind.ToLowerInvariant();
                if (kind == "underground" || kind == "multi-storey" || kind == "rooftop" || kind == "street_side")
                    return null;
            }
            List<Vector3> points = new List<Vector3>();
            foreach (double[] coord in pd.footprint)
            {
                // Malformed coordinates are skipped, but a single invalid projected position, up
                // vector or local point aborts the whole lot rather than leaving a gap in the
                // outline.
                if (coord == null || coord.Length < 2) continue;
                Vector3d p = CoordinateConverter.GetTerrainSurfacePosition(body, coord[0], coord[1]);
                if (!MeshGuard.IsValidWorld(p)) return null;
                Vector3d up = (p - body.position).normalized;
                if (!MeshGuard.IsValidWorld(up)) return null;
                // Lifts along the radial direction from the body's centre, so the lot floats
                // LotLift above the terrain surface wherever on the body it sits.
                p += up * LotLift;
                Vector3 local = tileRoot.InverseTransformPoint(new Vector3((float)p.x, (float)p.y, (float)p.z));
                if (!MeshGuard.IsValidLocal(local)) return null;
                points.Add(local);
            }

            points = Clean(points);
            // Clean may shrink the list, so the vertex-count limits are checked again here, after
            // duplicates are removed.
            if (points.Count < 3 || points.Count > 64) return null;

            // Parking schema is non-structural. Keep lots as thin local ground mats: no roof,
            // walls, wall triangle, or height from tag height/levels.
            float minY = points[0].y, maxY = points[0].y;
            foreach (Vector3 p in points) { if (p.y > maxY) maxY = p.y; if (p.y < minY) minY = p.y; }
            // Footprints whose corners differ in height by more than 5 local units are rejected
            // instead of being forced flat; anything within that range is raised to its highest
            // corner below.
            if (maxY - minY > 5f) return null;
            for (int i = 0; i < points.Count; i++) { Vector3 p = points[i]; p.y = maxY; points[i] = p; }
            // Forces counter-clockwise order in the x/z plane, which Triangulate's convexity test
            // and its reversed triangle output both depend on.
            if (SignedArea(points) < 0f) points.Reverse();
            float area = Mathf.Abs(SignedArea(points));
            if (float.IsNaN(area) || float.IsInfinity(area) || area < 25f || area > 150000f)
                return null;
            float minX = points[0].x, maxX = points[0].x, minZ = points[0].z, maxZ = points[0].z;
            foreach (Vector3 p in points)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            float maxLotSpan = CoordinateConverter.ScaleMeters(MaxLotSpan);
            // The area cap scales with the span cap; for example, if ScaleMeters returned 320 the
            // cap would be 320 * 320 * 0.78125 = 80000.
            float maxLotArea = maxLotSpan * maxLotSpan * 0.78125f;
            if (maxX - minX > maxLotSpan || maxZ - minZ > maxLotSpan || area > maxLotArea)
                return null;
            // Self-intersecting outlines would break the ear clipper and the scanline stall
            // layout, so they are rejected before any mesh is built.
            if (!IsSimplePolygon(points)) return null;

            Mesh surface = BuildSurface(points);
            if (surface == null || !MeshGuard.IsValidMesh(surface)) return null;
            GameObject go = MeshObject.Add(tileRoot.gameObject,
                "parking_" + pd.id, Vector3.zero,
                surface, GetLotMat(templateMat), true);

            Mesh markings = BuildMarkings(points);
            // A markings mesh that fails validation is simply dropped; the lot itself is still
            // returned without lines.
            if (markings != null && !MeshGuard.IsValidMesh(markings)) markings = null;
            if (markings != null)
                MeshObject.Add(go, "markings", Vector3.zero, markings, GetMarkingMat(), false);
            return go;
        }

        /// <summary>
        /// templateMat only matters the first time this runs; later calls return the cached copy
        /// unchanged.
        /// </summary>
        private static Material GetLotMat(Material templateMat)
        {
            if (lotMat != null) return lotMat;
            lotMat = templateMat != null ? new Material(templateMat)
                                         : new Material(Shader.Find("Standard"));
            lotMat.color = new Color(0.22f, 0.23f, 0.24f);
            lotMat.mainTexture = null;
            lotMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            // Wrapped in try/catch because the property may not exist on the template's shader.
            try { lotMat.SetInt("_ZWrite", 1); } catch { }
            if (lotMat.HasProperty("_Glossiness")) lotMat.SetFloat("_Glossiness", 0.05f);
            if (lotMat.HasProperty("_Metallic")) lotMat.SetFloat("_Metallic", 0f);
            return lotMat;
        }

        private static Material GetMarkingMat()
        {
            if (markingMat != null) return markingMat;
            markingMat = new Material(Shader.Find("Standard"));
            markingMat.color = new Color(0.95f, 0.86f, 0.48f);
            markingMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            try { markingMat.SetInt("_ZWrite", 1); } catch { }
            if (markingMat.HasProperty("_Glossiness")) markingMat.SetFloat("_Glossiness", 0.10f);
            return markingMat;
        }

        private static Mesh BuildSurface(List<Vector3> points)
        {
            List<int> tris = Triangulate(points);
            if (!MeshGuard.IsValidTriangulation(points, tris)) return null;
            List<Vector2> uvs = new List<Vector2>();
            // Planar x/z UVs at 0.08 give one texture repeat every 12.5 local units; for example,
            // a vertex at x = 25 gets u = 2.
            foreach (Vector3 p in points) uvs.Add(new Vector2(p.x * 0.08f, p.z * 0.08f));
            Mesh m = new Mesh();
            m.SetVertices(points);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Works in a 2D frame whose x axis runs along the longest outline edge and whose origin is
        /// the vertex centroid, so stall rows run parallel to that edge. The outline is drawn as
        /// segments too, so the perimeter is painted as well as the bays.
        /// </summary>
        private static Mesh BuildMarkings(List<Vector3> points)
        {
            Vector3 center = Vector3.zero;
            foreach (Vector3 p in points) center += p;
            center /= points.Count;
            Vector2 origin = new Vector2(center.x, center.z);
            Vector2 axis = Vector2.right;
            float longest = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 a = new Vector2(points[i].x, points[i].z);
                Vector2 b = new Vector2(points[(i + 1) % points.Count].x, points[(i + 1) % points.Count].z);
                float len = Vector2.Distance(a, b);
                if (len > longest) { longest = len; axis = (b - a).normalized; }
            }
            // Lots whose longest edge is under 4 units get no markings at all.
            if (longest < 4f) return null;
            // side is axis rotated a quarter turn counter-clockwise, which keeps the frame's
            // handedness, so the outline's winding is unchanged after projection.
            Vector2 side = new Vector2(-axis.y, axis.x);
            List<Vector2> polygon = new List<Vector2>();
            float minAlong = float.MaxValue, maxAlong = float.MinValue;
            float minAcross = float.MaxValue, maxAcross = float.MinValue;
            foreach (Vector3 p in points)
            {
                Vector2 local = new Vector2(p.x, p.z) - origin;
                Vector2 q = new Vector2(Vector2.Dot(local, axis), Vector2.Dot(local, side));
                polygon.Add(q);
                minAlong = Mathf.Min(minAlong, q.x); maxAlong = Mathf.Max(maxAlong, q.x);
                minAcross = Mathf.Min(minAcross, q.y); maxAcross = Mathf.Max(maxAcross, q.y);
            }

            List<LineSegment> segments = new List<LineSegment>();
            for (int i = 0; i < polygon.Count; i++)
                segments.Add(new LineSegment { start = polygon[i], end = polygon[(i + 1) % polygon.Count] });

            // 2.5 m bays with 5.5 m row spacing: wide enough for a city sedan/EV and
            // coarse enough for sparse low-bit Terran parking lots.
            for (float across = minAcross + 2.75f; across < maxAcross - 1f; across += 5.5f)
            {
                List<float> xs = IntersectionsAtY(polygon, across);
                // Sorted crossings pair up into inside spans, so a concave outline yields several
                // separate spans on one row.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    // Each span is pulled in 0.35 from both ends, and spans shorter than 3 after
                    // that get no line. Dividers sit every 2.5 from the span start and reach 1.9
                    // either side of the row; for example, a = 0 and b = 10 gives dividers at 2.5,
                    // 5 and 7.5, while 10 fails the b - 0.5 bound.
                    float a = xs[i] + 0.35f, b = xs[i + 1] - 0.35f;
                    if (b - a < 3f) continue;
                    segments.Add(new LineSegment { start = new Vector2(a, across), end = new Vector2(b, across) });
                    for (float stall = a + 2.5f; stall < b - 0.5f; stall += 2.5f)
                        segments.Add(new LineSegment
                        {
                            start = new Vector2(stall, across - 1.9f),
                            end = new Vector2(stall, across + 1.9f)
                        });
                }
            }

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            foreach (LineSegment s in segments)
                AddStrip(s.start, s.end, origin, axis, side, points, verts, uvs, tris);
            if (tris.Count == 0) return null;
            Mesh m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Appends one quad of width MarkingWidth centred on the segment, mapping its corners back
        /// to tile-local space. Its vertex order winds the same way as the lot surface triangles,
        /// so the strip faces the same way.
        /// </summary>
        private static void AddStrip(Vector2 start, Vector2 end, Vector2 origin,
            Vector2 axis, Vector2 side, List<Vector3> surface,
            List<Vector3> verts, List<Vector2> uvs, List<int> tris)
        {
            Vector2 dir = (end - start).normalized;
            // Zero-length segments normalise to a zero vector and are skipped, so they add no
            // degenerate quad.
            if (dir.sqrMagnitude < 0.001f) return;
            Vector2 n = new Vector2(-dir.y, dir.x) * (MarkingWidth * 0.5f);
            int b = verts.Count;
            verts.Add(ToLocal(start + n, origin, axis, side, surface));
            verts.Add(ToLocal(end + n, origin, axis, side, surface));
            verts.Add(ToLocal(end - n, origin, axis, side, surface));
            verts.Add(ToLocal(start - n, origin, axis, side, surface));
            uvs.Add(new Vector2(0f, 0f));
            uvs.Add(new Vector2(1f, 0f));
            uvs.Add(new Vector2(1f, 1f));
            uvs.Add(new Vector2(0f, 1f));
            tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
            tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
        }

        private static Vector3 ToLocal(Vector2 projected, Vector2 origin, Vector2 axis,
                                       Vector2 side, List<Vector3> surface)
        {
            Vector2 q = origin + axis * projected.x + side * projected.y;
            return new Vector3(q.x, SurfaceYAt(q, surface), q.y);
        }

        /// <summary>
        /// Interpolates height from the outline vertices by inverse squared distance, softened by 4
        /// so nearby vertices do not dominate, and returns an exact vertex's height on a near hit.
        /// Because BuildLocal flattens every vertex to one height, this yields that height plus
        /// MarkingAboveSurface.
        /// </summary>
        private static float SurfaceYAt(Vector2 point, List<Vector3> surface)
        {
            float weighted = 0f, total = 0f;
            foreach (Vector3 p in surface)
            {
                Vector2 d = new Vector2(p.x, p.z) - point;
                float sq = d.sqrMagnitude;
                if (sq < 0.0001f) return p.y + MarkingAboveSurface;
                float w = 1f / (sq + 4f);
                weighted += p.y * w;
                total += w;
            }
            return (total > 0f ? weighted / total : 0f) + MarkingAboveSurface;
        }

        private static List<float> IntersectionsAtY(List<Vector2> polygon, float y)
        {
            List<float> xs = new List<float>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                // The half-open test counts a vertex lying exactly on the scanline only once, so
                // crossings stay paired; horizontal edges never match, which also avoids a
                // division by zero below.
                if ((a.y <= y && b.y > y) || (b.y <= y && a.y > y))
                {
                    float t = (y - a.y) / (b.y - a.y);
                    xs.Add(Mathf.Lerp(a.x, b.x, t));
                }
            }
            xs.Sort();
            return xs;
        }

        /// <summary>
        /// Ear clipping: each pass removes one convex vertex whose triangle holds no other
        /// remaining vertex, including vertices lying on its edges. It returns an empty list if a
        /// pass finds no ear, and that list then goes to MeshGuard.IsValidTriangulation in
        /// BuildSurface.
        /// </summary>
        private static List<int> Triangulate(List<Vector3> points)
        {
            List<Vector2> poly = new List<Vector2>();
            foreach (Vector3 p in points) poly.Add(new Vector2(p.x, p.z));
            List<int> idx = new List<int>();
            List<int> tris = new List<int>();
            for (int i = 0; i < poly.Count; i++) idx.Add(i);
            int guard = 0;
            while (idx.Count > 3 && guard++ < 1000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i - 1 + idx.Count) % idx.Count];
                    int b = idx[i]; int c = idx[(i + 1) % idx.Count];
                    Vector2 A = poly[a], B = poly[b], C = poly[c];
                    // With the polygon counter-clockwise, a non-positive cross product marks a
                    // reflex or collinear corner, which cannot be an ear.
                    if ((B.x - A.x) * (C.y - A.y) - (B.y - A.y) * (C.x - A.x) <= 0f) continue;
                    bool blocked = false;
                    for (int j = 0; j < idx.Count; j++)
                    {
                        int j2 = idx[j];
                        if (j2 == a || j2 == b || j2 == c) continue;
                        if (PointInTri(poly[j2], A, B, C)) { blocked = true; break; }
                    }
                    if (blocked) continue;
                    // Emitted as a, c, b, reversing the counter-clockwise order so the triangles
                    // match Unity's clockwise front-face winding when seen from above.
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut) return new List<int>();
            }
            if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[2]); tris.Add(idx[1]); }
            return tris;
        }

        /// <summary>
        /// Drops consecutive points within 0.01 of each other and a closing point that repeats the
        /// first, so rings stored closed or open come out the same.
        /// </summary>
        private static List<Vector3> Clean(List<Vector3> points)
        {
            List<Vector3> clean = new List<Vector3>();
            foreach (Vector3 p in points)
            {
                if (clean.Count == 0 || Vector3.Distance(clean[clean.Count - 1], p) > 0.01f)
                    clean.Add(p);
            }
            if (clean.Count > 1 && Vector3.Distance(clean[0], clean[clean.Count - 1]) < 0.01f)
                clean.RemoveAt(clean.Count - 1);
            return clean;
        }

        private static bool IsSimplePolygon(List<Vector3> points)
        {
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 a = new Vector2(points[i].x, points[i].z);
                Vector2 b = new Vector2(points[(i + 1) % points.Count].x, points[(i + 1) % points.Count].z);
                for (int j = i + 1; j < points.Count; j++)
                {
                    // Skips the edge itself and edges that share a vertex with it, which touch by
                    // construction.
                    if (j == i || (j + 1) % points.Count == i || (i + 1) % points.Count == j) continue;
                    Vector2 c = new Vector2(points[j].x, points[j].z);
                    Vector2 d = new Vector2(points[(j + 1) % points.Count].x, points[(j + 1) % points.Count].z);
                    if (SegmentsIntersect(a, b, c, d)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports only proper crossings: each segment's endpoints must lie strictly on opposite
        /// sides of the other, beyond a 0.01 tolerance. Touching or collinear overlaps therefore do
        /// not count.
        /// </summary>
        private static bool SegmentsIntersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float ab1 = Cross(b - a, c - a), ab2 = Cross(b - a, d - a);
            float cd1 = Cross(d - c, a - c), cd2 = Cross(d - c, b - c);
            return ((ab1 > 0.01f && ab2 < -0.01f) || (ab1 < -0.01f && ab2 > 0.01f)) &&
                   ((cd1 > 0.01f && cd2 < -0.01f) || (cd1 < -0.01f && cd2 > 0.01f));
        }

        private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

        /// <summary>
        /// Shoelace formula over x and z; a positive result means counter-clockwise order in that
        /// plane.
        /// </summary>
        private static float SignedArea(List<Vector3> points)
        {
            float sum = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 a = points[i];
                Vector3 b = points[(i + 1) % points.Count];
                sum += a.x * b.z - b.x * a.z;
            }
            return sum * 0.5f;
        }

        /// <summary>
        /// Treats points on an edge as inside, since a zero value sets neither flag.
        /// </summary>
        private static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = d1 < 0f || d2 < 0f || d3 < 0f, pos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(neg && pos);
        }

        /// <summary>
        /// Destroys the shared materials and clears the caches, so the next build creates fresh
        /// ones from whatever template it is given.
        /// </summary>
        public static void Cleanup()
        {
            if (lotMat != null) { try { UnityEngine.Object.Destroy(lotMat); } catch { } lotMat = null; }
            if (markingMat != null) { try { UnityEngine.Object.Destroy(markingMat); } catch { } markingMat = null; }
        }

        private class LineSegment
        {
            public Vector2 start;
            public Vector2 end;
        }
    }
}
