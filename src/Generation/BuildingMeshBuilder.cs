/*
 * Turns one building record's latitude/longitude footprint into triangles appended to a per-tile
 * batch accumulator, in the local space of the tile root. BuildLocalBatched drives the work: it
 * classifies and sizes the building, projects the footprint onto a local east/north plane around
 * the footprint's mean point, then cleans and validates that polygon. It then emits walls, either
 * a pitched roof or a triangulated flat cap with fascia, and, in detailed mode, rooftop and facade
 * props. Per-building variation comes from Hash01 over the building id with a different salt for
 * each use, so rebuilding the same id gives the same mesh. Every rejection returns false before
 * anything is added to the accumulator.
 */
using UnityEngine;

namespace RENMETO.Generation
{
    public static class BuildingMeshBuilder
    {
        /// <summary>
        /// Returns a cleaned copy of an open ring and leaves the input list untouched. Thresholds
        /// are in local units: 0.0025 is 0.05 squared, so points closer than 0.05 count as
        /// duplicates.
        /// </summary>
        static System.Collections.Generic.List<Vector2> CleanFlat(System.Collections.Generic.List<Vector2> p)
        {
            var q = new System.Collections.Generic.List<Vector2>(p);
            if (q.Count > 1)
            {
                // A closing point within 0.01 of the first (0.0001 squared) is dropped, so the
                // ring is open and wrap-around indexing does not see a zero-length edge.
                var d = q[0] - q[q.Count - 1];
                if (d.x * d.x + d.y * d.y < 0.0001f) q.RemoveAt(q.Count - 1);
            }
            // Walking backwards means RemoveAt never shifts an index that is still to be visited.
            // Stopping at i > 0 keeps q[0].
            for (int i = q.Count - 1; i > 0; i--)
            {
                var d = q[i] - q[i - 1];
                if (d.x * d.x + d.y * d.y < 0.0025f) q.RemoveAt(i);
            }
            bool changed = true; int iters = 0;
            // Each pass removes at most one vertex and then breaks, because removal changes the
            // neighbours of every later index. At most four passes run, and Count > 3 keeps this
            // phase from going below a triangle.
            while (changed && q.Count > 3 && iters++ < 4)
            {
                changed = false;
                for (int i = 0; i < q.Count; i++)
                {
                    var a = q[(i - 1 + q.Count) % q.Count];
                    var b = q[i];
                    var c = q[(i + 1) % q.Count];
                    var e1 = b - a; var e2 = c - b;
                    if (e1.sqrMagnitude < 0.0025f || e2.sqrMagnitude < 0.0025f) { q.RemoveAt(i); changed = true; break; }
                    // This is |e1|·|e2|·sin(turn), so the threshold scales with edge length. Two
                    // 2-unit edges bending by 0.1° give about 4·0.00175 = 0.007 < 0.01, so that
                    // vertex is dropped. A 180° spike also has a near-zero cross and is removed
                    // the same way.
                    float cross = Mathf.Abs(e1.x * e2.y - e1.y * e2.x);
                    if (cross < 0.01f) { q.RemoveAt(i); changed = true; break; }
                }
            }
            return q;
        }

        /// Into batched tile mesh in local coords.
        public static bool BuildLocalBatched(
            RENMETO.Data.BuildingData bd,
            Transform tileRoot,
            CelestialBody body,
            Material farMat,
            Material midMat,
            bool detailed,
            bool textured,
            BakedTileBatches acc,
            Vector3d eastW, Vector3d northW)
        {
            // Builds one building into acc and returns true only if geometry was added. Inputs
            // missing a footprint, a root, a body or an accumulator are rejected at once, as are
            // footprints with fewer than three entries.
            if (bd == null || bd.footprint == null || bd.footprint.Count < 3) return false;
            if (tileRoot == null || body == null || acc == null) return false;

            var kind = BuildingClassifier.Classify(bd);
            // Height comes from the classifier, is scaled, and, when no height-like tag exists, is
            // jittered by a factor of 0.86–1.18. For example, a hash of 0.5 gives a factor of
            // 1.02.
            float height = BuildingClassifier.HeightFor(bd, kind);
            height = RENMETO.Core.CoordinateConverter.ScaleMeters(height);
            if (!HasTaggedHeight(bd))
                height *= Mathf.Lerp(0.86f, 1.18f, Hash01(bd.id, 11));
            float minH = Mathf.Max(0.5f, RENMETO.Core.CoordinateConverter.ScaleMeters(4f));
            // maxH is floored at minH so the clamp range cannot invert, even if scaling makes 200
            // m smaller than 0.5.
            float maxH = Mathf.Max(minH, RENMETO.Core.CoordinateConverter.ScaleMeters(200f));
            if (height < minH) height = minH;
            if (height > maxH) height = maxH;

            // NaN marks "first longitude not yet seen". Entries that are null or shorter than two
            // values are skipped here and in the projection loop below.
            double sumLon = 0, sumLat = 0, firstLon = double.NaN;
            int n = 0;
            foreach (var pt in bd.footprint)
            {
                if (pt == null || pt.Length < 2) continue;
                // Footprint points are stored latitude first, longitude second. Longitudes are
                // summed as offsets from the first point, so a footprint across 180 degrees
                // averages to its own side.
                if (double.IsNaN(firstLon)) firstLon = pt[1];
                sumLat += pt[0]; sumLon += firstLon + RENMETO.Streaming.TileStreamer.LongitudeDelta(pt[1], firstLon); n++;
            }
            // Three usable points are required after skipping malformed entries.
            if (n < 3) return false;
            double centerLon = sumLon / n;
            double centerLat = sumLat / n;

            // The mesh origin is the terrain surface at the footprint's mean point, converted from
            // world space into tileRoot's local space. Every vertex is placed relative to this
            // origin.
            var centerSurface = RENMETO.Core.CoordinateConverter.GetTerrainSurfacePosition(body, centerLat, centerLon);
            if (!MeshGuard.IsValidWorld(centerSurface)) return false;
            var originLocal = tileRoot.InverseTransformPoint(
                new Vector3((float)centerSurface.x, (float)centerSurface.y, (float)centerSurface.z));
            if (!MeshGuard.IsValidLocal(originLocal)) return false;

            Vector3 eastL, northL;
            // The caller's world east and north tangents become tile-local unit directions. Any
            // exception from the transform calls turns into a rejection rather than propagating.
            try
            {
                eastL = tileRoot.InverseTransformDirection(
                    new Vector3((float)eastW.x, (float)eastW.y, (float)eastW.z)).normalized;
                northL = tileRoot.InverseTransformDirection(
                    new Vector3((float)northW.x, (float)northW.y, (float)northW.z)).normalized;
            }
            catch
            {
                return false;
            }
            // Unity's normalized returns a zero vector for vectors too small to normalize, so a
            // squared length below 0.5 catches a degenerate east or north axis.
            if (eastL.sqrMagnitude < 0.5f || northL.sqrMagnitude < 0.5f)
                return false;

            // This is a flat-earth approximation around the centre: longitude meters per degree
            // are taken at the centre latitude, and latitude meters per degree are constant.
            double mPerLon = RENMETO.Core.CoordinateConverter.LongitudeMetersPerDegree(centerLat);
            double mPerLat = RENMETO.Core.CoordinateConverter.LatitudeMetersPerDegree;
            // All footprint points share this single base height, 0.15 above the origin. The
            // footprint stays flat even on sloped terrain, and AppendWalls extends walls 0.5 below
            // it.
            float baseY = originLocal.y + 0.15f;

            var flat = new System.Collections.Generic.List<Vector2>();
            foreach (var pt in bd.footprint)
            {
                if (pt == null || pt.Length < 2) continue;
                // The difference is wrapped into [-180, 180]. For example, a point at -179.9 with
                // a centre of 179.95 gives -359.85, which becomes 0.15.
                double dLon = pt[1] - centerLon;
                while (dLon > 180) dLon -= 360;
                while (dLon < -180) dLon += 360;
                float x = (float)(dLon * mPerLon);
                float z = (float)((pt[0] - centerLat) * mPerLat);
                // The offset is laid along the local tangents, and only its x and z are kept, so
                // the polygon lies in the tile's horizontal plane at baseY.
                var delta = eastL * x + northL * z;
                float wx = originLocal.x + delta.x;
                float wz = originLocal.z + delta.z;
                if (float.IsNaN(wx) || float.IsNaN(wz) || float.IsInfinity(wx) || float.IsInfinity(wz)) return false;
                // A single point farther than 5000 units from the tile root on either axis rejects
                // the whole building.
                if (Mathf.Abs(wx) > 5000f || Mathf.Abs(wz) > 5000f) return false;
                flat.Add(new Vector2(wx, wz));
            }
            flat = CleanFlat(flat);
            if (flat.Count < 3) return false;

            // This is the average of the vertices, not the area centroid. It is the pivot for the
            // shrink and later the centre for props.
            var centroid = Vector2.zero;
            foreach (var v in flat) centroid += v;
            centroid /= flat.Count;
            // Every vertex is pulled toward the centroid by a deterministic factor of 0.96–1.0. A
            // hash of 0.25 gives 0.97, which moves each vertex 3% closer.
            float shrink = Mathf.Lerp(0.96f, 1.0f, Hash01(bd.id, 17));
            for (int i = 0; i < flat.Count; i++)
                flat[i] = centroid + (flat[i] - centroid) * shrink;

            // A positive signed area means counter-clockwise in (x, z). The ear clipper's cross >
            // 0 test and the gable convexity test both rely on this orientation.
            if (SignedArea(flat) < 0f) flat.Reverse();

            // Shoelace on final polygon.
            double a2 = 0;
            // Shoelace area does not change under translation. Measuring relative to the centroid
            // keeps the float products small when coordinates are large.
            for (int i = 0; i < flat.Count; i++)
            {
                var v1 = flat[i] - centroid; var v2 = flat[(i + 1) % flat.Count] - centroid;
                a2 += v1.x * v2.y - v2.x * v1.y;
            }
            a2 = System.Math.Abs(a2) * 0.5;
            // The accepted area runs from 4 to 200000 squared scaled meters. If ScaleMeters(1)
            // were 1, that would be 2×2 up to about 447×447. The polygon must also have at most 32
            // vertices and no crossing edges.
            float minLen = RENMETO.Core.CoordinateConverter.ScaleMeters(1f);
            double minM2 = minLen * (double)minLen;
            if (a2 < 4d * minM2) return false;
            if (a2 > 200000d * minM2) return false;
            if (flat.Count > 32) return false;
            if (!IsSimplePolygon(flat)) return false;

            // Houses and Residential buildings under a scaled 9 m use the "house" facade. An empty
            // type falls back to "residential", and any other type passes through unchanged.
            string texType = bd.buildingType;
            if (kind == BuildingKind.House)
                texType = "house";
            else if (kind == BuildingKind.Residential && height < RENMETO.Core.CoordinateConverter.ScaleMeters(9f))
                texType = "house";
            else if (string.IsNullOrEmpty(texType))
                texType = "residential";
            acc.usedTexTypes.Add(texType);
            // The textured flag chooses midMat over farMat as the base material that
            // SharedMats.WallMatFor receives.
            Material wallMat = SharedMats.WallMatFor(texType, bd.id, textured ? midMat : farMat, textured);
            AppendWalls(acc, wallMat, texType, flat, baseY, height, kind, bd.id);

            Material roofMat = SharedMats.RoofMatFor(texType, bd.id, textured);
            // Pitched roofs are tried only in detailed mode, on exactly four vertices, for House,
            // Religious, or Residential under a scaled 22 m. About 45% of those candidates (hash >
            // 0.55) get a hip.
            bool gableCandidate = detailed && flat.Count == 4 &&
                (kind == BuildingKind.House ||
                 kind == BuildingKind.Religious ||
                 (kind == BuildingKind.Residential && height < RENMETO.Core.CoordinateConverter.ScaleMeters(22f)));
            bool useHip = gableCandidate && Hash01(bd.id, 23) > 0.55f;
            bool usedPitchedRoof = false;
            // AppendGableRoof can still refuse the shape; a false result falls through to the flat
            // cap.
            if (gableCandidate)
                usedPitchedRoof = AppendGableRoof(acc, roofMat, flat, baseY, height, bd.id, useHip);
            if (!usedPitchedRoof)
                AppendFlatCap(acc, roofMat, flat, baseY, height);

            if (detailed)
                AppendArchitecturalDetails(acc, flat, centroid, baseY, height, kind, bd.id);
            return true;
        }

        /// <summary>
        /// Emits one two-triangle quad per footprint edge, from 0.5 below baseY up to baseY + h. U
        /// is picked as a contiguous run of facade bays from a layout 512 pixels wide, and V
        /// repeats every 48 units of wall height.
        /// </summary>
        static void AppendWalls(BakedTileBatches acc, Material mat, string texType, System.Collections.Generic.List<Vector2> flat, float baseY, float h, BuildingKind kind, long id)
        {
            int fn = flat.Count;
            if (fn < 3) return;
            // This is the edge length that maps to a full 512-pixel width. The listed kinds use 96
            // and all others use 64.
            float bayTargetM = kind == BuildingKind.House ||
                               kind == BuildingKind.Residential || kind == BuildingKind.Religious ||
                               kind == BuildingKind.Agricultural || kind == BuildingKind.Industrial
                ? 96f : 64f;
            var layout = SharedMats.GetFacadeLayout(texType);
            int nBays = layout.bayX0.Length;
            // Each building starts its bay sequence at a different hashed bay. Later edges
            // continue from where the previous edge stopped.
            int bayStart = (int)(Hash01(id, 77) * nBays);
            float shift = 0f;
            bool swapUV = Hash01(id, 91) < 0.5f;
            bool flipV = kind != BuildingKind.House && Hash01(id, 93) < 0.35f;
            // For example, a 23.5-unit wall gives (23.5 + 0.5) / 48 = 0.5, so half the texture
            // height is shown.
            float yTile = (h + 0.5f) / 48f;
            float wallB = baseY - 0.5f;
            float wallT = baseY + h;
            for (int i = 0; i < fn; i++)
            {
                var a = flat[i];
                var b = flat[(i + 1) % fn];
                float len = Vector2.Distance(a, b);
                // Edges shorter than 0.05 get no quad.
                if (len < 0.05f) continue;
                // This is the wanted U span in pixels, clamped to between 2% and 90% of the atlas
                // width. On a house, a 48-unit edge gives 48 / 96 · 512 = 256 pixels.
                float wu = Mathf.Clamp(len / bayTargetM, 0.02f, 0.9f) * 512f;
                int pick = bayStart % nBays; if (pick < 0) pick += nBays;
                float uMin = layout.bayX0[pick];
                float uMax = uMin;
                int used = 0;
                // Bays are added from pick until the span reaches wu, until the index wraps to a
                // bay whose x0 lies left of the run's start, or until 64 bays have been added.
                while (used < 64)
                {
                    int k = (pick + used) % nBays;
                    if (used > 0 && layout.bayX0[k] < uMin) break;
                    uMax = layout.bayX1[k];
                    used++;
                    if (uMax - uMin >= wu) break;
                }
                if (used == 0) { used = 1; uMax = layout.bayX1[pick]; }
                // The next edge starts two bays after the last one used. The modulo at the top of
                // the loop folds it back into range.
                bayStart = pick + used + 2;
                float uMinN = uMin / 512f, uMaxN = uMax / 512f;
                var p0 = new Vector3(a.x, wallB, a.y);
                var p1 = new Vector3(a.x, wallT, a.y);
                var p2 = new Vector3(b.x, wallB, b.y);
                var p3 = new Vector3(b.x, wallT, b.y);
                // When set, the bay is mirrored horizontally; flipV flips V top to bottom.
                float uA = swapUV ? uMaxN : uMinN, uB = swapUV ? uMinN : uMaxN;
                float v0 = flipV ? yTile + shift : shift;
                float v1 = flipV ? shift : yTile + shift;
                acc.Tri(mat, p0, p1, p3,
                    new Vector2(uA, v0), new Vector2(uA, v1), new Vector2(uB, v1));
                acc.Tri(mat, p0, p3, p2,
                    new Vector2(uA, v0), new Vector2(uB, v1), new Vector2(uB, v0));
            }
        }

        /// <summary>
        /// Triangulates the footprint by ear clipping and places it at the roof height. This relies
        /// on the counter-clockwise orientation set in BuildLocalBatched.
        /// </summary>
        static void AppendFlatCap(BakedTileBatches acc, Material mat, System.Collections.Generic.List<Vector2> footprint, float baseY, float h)
        {
            int n = footprint.Count;
            if (n < 3) return;
            var ring = new System.Collections.Generic.List<Vector2>(footprint);
            var idx = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++) idx.Add(i);
            var tris = new System.Collections.Generic.List<int>();
            int safety = 0;
            // Each successful pass removes one index, so n − 3 passes suffice. The limit of 500
            // only stops runaway loops; with at most 32 vertices it is never reached.
            while (idx.Count > 3 && safety++ < 500)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i - 1 + idx.Count) % idx.Count];
                    int ib = idx[i];
                    int ic = idx[(i + 1) % idx.Count];
                    var a = ring[ia]; var b = ring[ib]; var c = ring[ic];
                    float cross = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                    // A cross product of zero or less marks a reflex or collinear corner, which
                    // cannot be an ear.
                    if (cross <= 0f) continue;
                    bool hasInside = false;
                    for (int j = 0; j < idx.Count; j++)
                    {
                        int ip = idx[j];
                        if (ip == ia || ip == ib || ip == ic) continue;
                        // PointInTri counts points on the triangle's edges as inside, so a vertex
                        // touching a candidate ear also blocks it.
                        if (PointInTri(ring[ip], a, b, c)) { hasInside = true; break; }
                    }
                    if (hasInside) continue;
                    // Ears are stored as (a, c, b), the same reversal used for the last triangle,
                    // so all cap triangles share one winding.
                    tris.Add(ia); tris.Add(ic); tris.Add(ib);
                    idx.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3)
            {
                tris.Add(idx[0]); tris.Add(idx[2]); tris.Add(idx[1]);
            }
            else if (idx.Count > 3)
            {
                // If clipping stalls with more than three indices left, no cap is emitted at all,
                // and ears found so far are discarded.
                return;
            }
            if (tris.Count == 0) return;
            // The cap sits 0.05 above the wall top. Its planar UVs at 0.2 per unit repeat the
            // texture every 5 units.
            float roofY = baseY + h + 0.05f;
            for (int t = 0; t < tris.Count; t += 3)
            {
                var a = ring[tris[t]]; var b = ring[tris[t + 1]]; var c = ring[tris[t + 2]];
                acc.Tri(mat,
                    new Vector3(a.x, roofY, a.y),
                    new Vector3(b.x, roofY, b.y),
                    new Vector3(c.x, roofY, c.y),
                    new Vector2(a.x * 0.2f, a.y * 0.2f),
                    new Vector2(b.x * 0.2f, b.y * 0.2f),
                    new Vector2(c.x * 0.2f, c.y * 0.2f));
            }
            AppendFascia(acc, mat, ring, roofY, 0.35f);
        }

        /// Outward vertical quads below a footprint ring (roof lip / roof-to-wall trim).
        static void AppendFascia(BakedTileBatches acc, Material mat, System.Collections.Generic.List<Vector2> ring, float topY, float drop)
        {
            // Each edge quad spans from topY − drop to topY. The hint passed to TriOutward is the
            // horizontal direction from the ring's vertex average to the edge midpoint, or +x when
            // the two coincide. The bottom and top of each column share one UV, so the strip
            // samples the texture along a single line.
            if (ring == null || ring.Count < 3) return;
            var c = Vector2.zero;
            foreach (var v in ring) c += v;
            c /= ring.Count;
            float bottomY = topY - drop;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                // Edges shorter than 0.05 are skipped.
                if ((a - b).sqrMagnitude < 0.0025f) continue;
                var pA0 = new Vector3(a.x, bottomY, a.y);
                var pA1 = new Vector3(a.x, topY, a.y);
                var pB0 = new Vector3(b.x, bottomY, b.y);
                var pB1 = new Vector3(b.x, topY, b.y);
                var mid = (a + b) * 0.5f;
                var outward = new Vector3(mid.x - c.x, 0f, mid.y - c.y);
                if (outward.sqrMagnitude < 1e-8f) outward = Vector3.right;
                var uv0 = new Vector2(a.x * 0.2f, a.y * 0.2f);
                var uv1 = new Vector2(b.x * 0.2f, b.y * 0.2f);
                acc.TriOutward(mat, pA0, pA1, pB1, uv0, uv0, uv1, outward);
                acc.TriOutward(mat, pA0, pB1, pB0, uv0, uv1, uv1, outward);
            }
        }

        /// <summary>
        /// Builds a gable or hip roof over a four-point footprint, or returns false without
        /// emitting anything if TryGetGableLayout rejects the shape. c0→c1 is the chosen long edge.
        /// The corners are pushed out into eaves, and the ridge joins the midpoints of the two end
        /// eaves, so it runs parallel to the long edge.
        /// </summary>
        static bool AppendGableRoof(BakedTileBatches acc, Material mat, System.Collections.Generic.List<Vector2> footprint, float baseY, float h, long id, bool hip)
        {
            var pts = new System.Collections.Generic.List<Vector3>(4);
            foreach (var p in footprint)
                pts.Add(new Vector3(p.x, baseY, p.y));
            if (!TryGetGableLayout(pts, out int longEdge, out float width))
                return false;

            var c0 = pts[longEdge];
            var c1 = pts[(longEdge + 1) % 4];
            var c2 = pts[(longEdge + 2) % 4];
            var c3 = pts[(longEdge + 3) % 4];
            var center = (c0 + c1 + c3 + c2) * 0.25f;
            // width is the distance between the end-edge midpoints from TryGetGableLayout. For a
            // width of 8 and hashes of 0.5, overhang is 8·0.055 = 0.44, inside its clamp of
            // 0.08–0.45, and pitch is 8·0.31 = 2.48, inside 0.5–4.5.
            float overhang = Mathf.Clamp(width * Mathf.Lerp(0.035f, 0.075f, Hash01(id, 29)), 0.08f, 0.45f);
            float pitch = Mathf.Clamp(width * Mathf.Lerp(0.22f, 0.40f, Hash01(id, 31)), 0.5f, 4.5f);
            float roofY = baseY + h + Mathf.Lerp(0.04f, 0.12f, Hash01(id, 37));

            var e0 = RoofEave(c0, center, roofY, overhang);
            var e1 = RoofEave(c1, center, roofY, overhang);
            var e2 = RoofEave(c2, center, roofY, overhang);
            var e3 = RoofEave(c3, center, roofY, overhang);
            var ridge0 = (e0 + e3) * 0.5f;
            var ridge1 = (e1 + e2) * 0.5f;

            // A hip pulls both ridge ends inward along the long edge by 18% of its length, within
            // [0.3, 0.35·length]. A 10-unit run is inset 1.8 at each end, which tilts the end
            // triangles.
            if (hip)
            {
                var along = new Vector2(c1.x - c0.x, c1.z - c0.z).normalized;
                float runLength = Vector2.Distance(new Vector2(c0.x, c0.z), new Vector2(c1.x, c1.z));
                float hipInset = Mathf.Clamp(runLength * 0.18f, 0.3f, runLength * 0.35f);
                var inset = new Vector3(along.x * hipInset, 0f, along.y * hipInset);
                ridge0 += inset;
                ridge1 -= inset;
            }

            ridge0.y += pitch;
            ridge1.y += pitch;
            var ridgeMid = (ridge0 + ridge1) * 0.5f;
            var slope02 = (e0 + e1 + ridge0 + ridge1) * 0.25f;
            var slope13 = (e3 + e2 + ridge0 + ridge1) * 0.25f;
            var near0 = (e0 + e3 + ridge0) * (1f / 3f);
            var near1 = (e1 + e2 + ridge1) * (1f / 3f);
            var flatUp = Vector3.up;
            // The two slopes take two triangles each. Their hint is the slope's mid-point minus
            // the ridge midpoint, plus up, so it leans away from the ridge and skyward.
            AppendTriOut(acc, mat, e0, ridge1, e1, slope02 - ridgeMid + flatUp);
            AppendTriOut(acc, mat, e0, ridge0, ridge1, slope02 - ridgeMid + flatUp);
            AppendTriOut(acc, mat, e3, e2, ridge1, slope13 - ridgeMid + flatUp);
            AppendTriOut(acc, mat, e3, ridge1, ridge0, slope13 - ridgeMid + flatUp);
            // These are the end triangles. Without a hip they stand vertical as gable ends; their
            // hint points from the footprint centre (at baseY) toward the triangle.
            AppendTriOut(acc, mat, e0, ridge0, e3, near0 - center);
            AppendTriOut(acc, mat, e1, e2, ridge1, near1 - center);
            var gableFascia = new System.Collections.Generic.List<Vector2>(4) {
                new Vector2(e0.x, e0.z), new Vector2(e1.x, e1.z), new Vector2(e2.x, e2.z), new Vector2(e3.x, e3.z) };
            // The eave rectangle gets a 0.3-deep fascia strip hanging from roofY.
            AppendFascia(acc, mat, gableFascia, roofY, 0.3f);
            return true;
        }

        /// <summary>
        /// Adds a triangle with planar UVs taken from x and z at 0.2 per unit.
        /// </summary>
        static void AppendTriUV(BakedTileBatches acc, Material mat, Vector3 a, Vector3 b, Vector3 c)
        {
            acc.Tri(mat, a, b, c,
                new Vector2(a.x * 0.2f, a.z * 0.2f),
                new Vector2(b.x * 0.2f, b.z * 0.2f),
                new Vector2(c.x * 0.2f, c.z * 0.2f));
        }

        /// <summary>
        /// Same planar UVs as AppendTriUV, with outwardHint forwarded to TriOutward.
        /// </summary>
        static void AppendTriOut(BakedTileBatches acc, Material mat, Vector3 a, Vector3 b, Vector3 c, Vector3 outwardHint)
        {
            acc.TriOutward(mat, a, b, c,
                new Vector2(a.x * 0.2f, a.z * 0.2f),
                new Vector2(b.x * 0.2f, b.z * 0.2f),
                new Vector2(c.x * 0.2f, c.z * 0.2f),
                outwardHint);
        }

        /// <summary>
        /// Emits the six faces of an axis-aligned box, two triangles each, or nothing if mat is
        /// null. Every vertex uses UV (0, 0), so the whole box samples one texel of the material.
        /// </summary>
        internal static void AppendBox(BakedTileBatches acc, Material mat, Vector3 center, Vector3 size)
        {
            if (mat == null) return;
            float hx = size.x * 0.5f;
            float hy = size.y * 0.5f;
            float hz = size.z * 0.5f;
            var uv = Vector2.zero;
            BakedQuad(acc, mat, center + new Vector3( hx, -hy, hz), center + new Vector3( hx, -hy, -hz), center + new Vector3( hx, hy, -hz), center + new Vector3( hx, hy, hz), uv);
            BakedQuad(acc, mat, center + new Vector3(-hx, -hy, -hz), center + new Vector3(-hx, -hy, hz), center + new Vector3(-hx, hy, hz), center + new Vector3(-hx, hy, -hz), uv);
            BakedQuad(acc, mat, center + new Vector3(-hx, hy, hz), center + new Vector3(hx, hy, hz), center + new Vector3(hx, hy, -hz), center + new Vector3(-hx, hy, -hz), uv);
            BakedQuad(acc, mat, center + new Vector3(-hx, -hy, -hz), center + new Vector3(hx, -hy, -hz), center + new Vector3(hx, -hy, hz), center + new Vector3(-hx, -hy, hz), uv);
            BakedQuad(acc, mat, center + new Vector3(-hx, -hy, hz), center + new Vector3(hx, -hy, hz), center + new Vector3(hx, hy, hz), center + new Vector3(-hx, hy, hz), uv);
            BakedQuad(acc, mat, center + new Vector3(hx, -hy, -hz), center + new Vector3(-hx, -hy, -hz), center + new Vector3(-hx, hy, -hz), center + new Vector3(hx, hy, -hz), uv);
        }

        static void BakedQuad(BakedTileBatches acc, Material mat, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uv)
        {
            acc.Tri(mat, a, b, c, uv, uv, uv);
            acc.Tri(mat, a, c, d, uv, uv, uv);
        }

        /// <summary>
        /// Emits an open-ended side, plus bottom and top fan caps, for an upright cylinder.
        /// segments is clamped to 5–20; for example, 12 segments give 24 side and 24 cap triangles.
        /// Nothing is emitted for a null material or a radius or height of zero or less.
        /// </summary>
        internal static void AppendCylinder(BakedTileBatches acc, Material mat, Vector3 baseCenter, float radius, float height, int segments)
        {
            if (mat == null || radius <= 0f || height <= 0f) return;
            if (segments < 5) segments = 5;
            if (segments > 20) segments = 20;
            var uv = Vector2.zero;
            Vector3 prevA = Vector3.zero, prevB = Vector3.zero, firstA = Vector3.zero, firstB = Vector3.zero;
            // The loop runs segments + 1 times, and idx wraps back to 0 on the last pass, so the
            // final quad closes onto the first column. Iteration 0 only records the starting
            // column.
            for (int i = 0; i <= segments; i++)
            {
                int idx = i % segments;
                float ang = Mathf.PI * 2f * idx / segments;
                var a = baseCenter + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius);
                var b = a + new Vector3(0f, height, 0f);
                if (i == 0) { firstA = a; firstB = b; }
                else
                {
                    acc.Tri(mat, prevA, prevB, b, uv, uv, uv);
                    acc.Tri(mat, prevA, b, a, uv, uv, uv);
                }
                prevA = a; prevB = b;
            }
            var topC = baseCenter + new Vector3(0f, height, 0f);
            var bottomPrev = firstA;
            var topPrev = firstB;
            // Each step fans one bottom triangle and one top triangle from the cap centres to the
            // previous and current rim points. The top triangle's order is reversed relative to
            // the bottom one.
            for (int i = 1; i <= segments; i++)
            {
                int idx = i % segments;
                float ang = Mathf.PI * 2f * idx / segments;
                var a = baseCenter + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius);
                var b = a + new Vector3(0f, height, 0f);
                acc.Tri(mat, baseCenter, bottomPrev, a, uv, uv, uv);
                acc.Tri(mat, topC, b, topPrev, uv, uv, uv);
                bottomPrev = a; topPrev = b;
            }
        }

        /// <summary>
        /// Adds props based on kind, using the footprint's axis-aligned bounds in local x and z.
        /// Stadiums return right after their props, so they never get the other kinds' props.
        /// </summary>
        static void AppendArchitecturalDetails(BakedTileBatches acc, System.Collections.Generic.List<Vector2> flat, Vector2 centroid, float baseY, float h, BuildingKind kind, long id)
        {
            if (flat == null || flat.Count < 3) return;
            float minX = flat[0].x, maxX = flat[0].x, minZ = flat[0].y, maxZ = flat[0].y;
            for (int i = 1; i < flat.Count; i++)
            {
                if (flat[i].x < minX) minX = flat[i].x;
                if (flat[i].x > maxX) maxX = flat[i].x;
                if (flat[i].y < minZ) minZ = flat[i].y;
                if (flat[i].y > maxZ) maxZ = flat[i].y;
            }
            float sx = maxX - minX;
            float sz = maxZ - minZ;
            float cx = centroid.x;
            float cz = centroid.y;

            var trimMat = SharedMats.DetailMat("trim");
            if (kind == BuildingKind.Stadium)
            {
                // For a 60×40 footprint, r is 0.32·40 = 12.8, inside the 4–35 clamp. The 1.2-tall
                // ring sits 0.1 above the roof, and the four 8-tall poles stand at ±10.24 on both
                // axes, each topped by a sign cube.
                float r = Mathf.Clamp(Mathf.Min(sx, sz) * 0.32f, 4f, 35f);
                AppendCylinder(acc, SharedMats.DetailMat("stadium"), new Vector3(cx, baseY + h + 0.1f, cz), r, 1.2f, 16);
                float ax = Mathf.Max(r * 0.8f, 3f);
                float az = Mathf.Max(r * 0.8f, 3f);
                for (int q = 0; q < 4; q++)
                {
                    float px = cx + (q < 2 ? -ax : ax);
                    float pz = cz + (q % 2 == 0 ? -az : az);
                    AppendBox(acc, trimMat, new Vector3(px, baseY + h + 4f, pz), new Vector3(0.16f, 8f, 0.16f));
                    AppendBox(acc, SharedMats.DetailMat("sign"), new Vector3(px, baseY + h + 8f, pz), new Vector3(0.55f, 0.25f, 0.55f));
                }
                return;
            }

            // Of the kinds admitted here, only the Industrial and Civic branch below adds
            // geometry.
            if (kind == BuildingKind.Industrial || kind == BuildingKind.Civic || kind == BuildingKind.House || kind == BuildingKind.Religious ||
                (kind == BuildingKind.Residential && h < 22f && flat.Count == 4))
            {
                if (kind == BuildingKind.Industrial || kind == BuildingKind.Civic)
                {
                    // About 18% of Industrial or Civic roofs (hash > 0.82) that are wider than 10
                    // on both axes get four legs at ±0.62r. On top of them sit a cylinder 1.3r
                    // tall and a thin plate r·1.5 wide.
                    if (sx > 10f && sz > 10f && Hash01(id, 127) > 0.82f)
                    {
                        float r = Mathf.Clamp(Mathf.Min(sx, sz) * 0.12f, 1f, 3.5f);
                        float towerH = Mathf.Clamp(h * 0.12f, 2.5f, 5f);
                        float px = (minX + maxX) * 0.5f;
                        float pz = (minZ + maxZ) * 0.5f;
                        float topY = baseY + h;
                        var coolingMat = SharedMats.DetailMat("water");
                        float ox = r * 0.62f;
                        AppendBox(acc, trimMat, new Vector3(px - ox, topY + towerH * 0.5f, pz - ox), new Vector3(0.18f, towerH, 0.18f));
                        AppendBox(acc, trimMat, new Vector3(px + ox, topY + towerH * 0.5f, pz - ox), new Vector3(0.18f, towerH, 0.18f));
                        AppendBox(acc, trimMat, new Vector3(px - ox, topY + towerH * 0.5f, pz + ox), new Vector3(0.18f, towerH, 0.18f));
                        AppendBox(acc, trimMat, new Vector3(px + ox, topY + towerH * 0.5f, pz + ox), new Vector3(0.18f, towerH, 0.18f));
                        AppendCylinder(acc, coolingMat, new Vector3(px, topY + towerH, pz), r, r * 1.3f, 12);
                        AppendBox(acc, trimMat, new Vector3(px, topY + towerH + r * 1.3f, pz), new Vector3(r * 1.5f, 0.16f, r * 1.5f));
                    }
                }
            }

            if (kind == BuildingKind.Commercial || kind == BuildingKind.Civic)
            {
                // About half of Commercial or Civic buildings over 8 tall get a panel on the minZ
                // side, just outside that face. For sx = 12 and h = 20, the panel is 6.6 wide and
                // 2.112 tall, centred 12.4 above baseY, with posts at ±2.31.
                if (h > 8f && Hash01(id, 131) > 0.48f)
                {
                    float billboardW = Mathf.Clamp(sx * 0.55f, 3f, 10f);
                    float glowH = Mathf.Clamp(billboardW * 0.32f, 1.2f, 3.5f);
                    float billboardY = Mathf.Clamp(h * 0.62f, 5f, 14f);
                    var glowMat = SharedMats.DetailMat("billboard");
                    AppendBox(acc, trimMat, new Vector3(cx - billboardW * 0.35f, baseY + billboardY * 0.5f, minZ - 0.18f), new Vector3(0.16f, billboardY, 0.16f));
                    AppendBox(acc, trimMat, new Vector3(cx + billboardW * 0.35f, baseY + billboardY * 0.5f, minZ - 0.18f), new Vector3(0.16f, billboardY, 0.16f));
                    AppendBox(acc, glowMat, new Vector3(cx, baseY + billboardY, minZ - 0.2f), new Vector3(billboardW, glowH, 0.14f));
                    AppendBox(acc, SharedMats.DetailMat("sign"), new Vector3(cx, baseY + billboardY + glowH * 0.2f, minZ - 0.29f), new Vector3(billboardW * 0.76f, 0.12f, 0.03f));
                }
            }

            // Skyscrapers over 35 tall get a thin spire whose height is 8% of h, clamped to 4–12,
            // with a small cube at its tip. h = 100 gives a spire 8 tall.
            if (kind == BuildingKind.Skyscraper && h > 35f)
            {
                float spireH = Mathf.Clamp(h * 0.08f, 4f, 12f);
                AppendCylinder(acc, trimMat, new Vector3(cx, baseY + h + 0.1f, cz), 0.1f, spireH, 8);
                AppendBox(acc, SharedMats.DetailMat("sign"), new Vector3(cx, baseY + h + spireH, cz), new Vector3(0.35f, 0.35f, 0.35f));
            }
        }

        static bool HasTaggedHeight(RENMETO.Data.BuildingData bd)
        {
            // Any of the three keys counts as a tagged height. That only suppresses the random
            // height jitter; the value itself is read by the classifier.
            return bd.tags != null && (bd.tags.ContainsKey("height") || bd.tags.ContainsKey("building:levels") || bd.tags.ContainsKey("levels"));
        }

        static float Hash01(long id, int salt)
        {
            // The 64-bit id is folded into 32 bits by XOR-ing its halves, and a salt-dependent
            // offset is added. The same id and salt always give the same result.
            int h = ((int)id ^ (int)(id >> 32)) + salt * -1640531527;
            h = (h ^ (int)((uint)h >> 16)) * 0x7feb352d;
            // unchecked is needed because this literal is a uint above int.MaxValue. Products that
            // overflow wrap in C#'s default unchecked context.
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846ca68b);
            h = h ^ (int)((uint)h >> 16);
            // The low 24 bits are divided by 0xFFFFFF, so the result lies in [0, 1] with both ends
            // reachable.
            return (h & 0xFFFFFF) / (float)0xFFFFFF;
        }

        /// <summary>
        /// Accepts only four-point rings that form a near-rectangular, counter-clockwise convex
        /// quad with every edge at least 1 long. longEdge is 0 or 1, naming the pair of opposite
        /// edges with the larger total length.
        /// </summary>
        static bool TryGetGableLayout(System.Collections.Generic.List<Vector3> pts, out int longEdge, out float width)
        {
            longEdge = 0;
            width = 0f;
            if (pts == null || pts.Count != 4) return false;

            var edges = new Vector2[4];
            var lengths = new float[4];
            for (int i = 0; i < 4; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % 4];
                edges[i] = new Vector2(b.x - a.x, b.z - a.z);
                lengths[i] = edges[i].magnitude;
                if (lengths[i] < 1f) return false;
            }

            // Roof generation assumes a simple convex quad. Concave/L-shaped
            // OSM footprints produced slanted, overhanging roof wings.
            for (int i = 0; i < 4; i++)
            {
                var cur = edges[i];
                var next = edges[(i + 1) % 4];
                // Every turn must be strictly positive, above 0.01. This rejects concave quads and
                // clockwise order, which BuildLocalBatched has already ruled out.
                if (cur.x * next.y - cur.y * next.x <= 0.01f) return false;
            }

            // For a 10×6 rectangle whose edge 0 is 10 long, 20 ≥ 12 gives longEdge 0.
            longEdge = lengths[0] + lengths[2] >= lengths[1] + lengths[3] ? 0 : 1;
            var oppositeEdge = (longEdge + 2) % 4;
            var runLength = lengths[longEdge];
            var opposite = lengths[oppositeEdge];
            // The long edge and its opposite must differ by at most 30% of the longer one; 10 and
            // 7.5 pass, and 10 and 6.9 fail.
            if (Mathf.Abs(runLength - opposite) > Mathf.Max(runLength, opposite) * 0.30f)
                return false;

            var longDir = edges[longEdge].normalized;
            var nextDir = edges[(longEdge + 1) % 4].normalized;
            // |cos| ≤ 0.35 keeps adjacent edges between about 69.5° and 110.5° apart.
            if (Mathf.Abs(Vector2.Dot(longDir, nextDir)) > 0.35f)
                return false;

            // Require two nearly parallel long sides and two nearly
            // parallel end sides. This keeps one peak + two descending
            // slopes without hollow side gaps under angled walls.
            if (Mathf.Abs(Vector2.Dot(edges[oppositeEdge].normalized, longDir)) < 0.85f)
                return false;
            var oppositeNextDir = edges[(longEdge + 3) % 4].normalized;
            if (Mathf.Abs(Vector2.Dot(oppositeNextDir, nextDir)) < 0.85f)
                return false;

            // These are the midpoints of the two end edges, so width is measured along the long
            // direction. A 10×6 rectangle gives 10.
            var center0 = (pts[longEdge] + pts[(longEdge + 3) % 4]) * 0.5f;
            var center1 = (pts[(longEdge + 1) % 4] + pts[(longEdge + 2) % 4]) * 0.5f;
            width = Vector2.Distance(new Vector2(center0.x, center0.z), new Vector2(center1.x, center1.z));
            return width >= 1f;
        }

        static Vector3 RoofEave(Vector3 p, Vector3 center, float roofY, float overhang)
        {
            // The push is horizontal only. A corner within about 0.03 of the centre (squared
            // 0.001) keeps its x and z, but its height is still set to roofY.
            var outward = new Vector2(p.x - center.x, p.z - center.z);
            if (outward.sqrMagnitude > 0.001f)
            {
                outward.Normalize();
                p.x += outward.x * overhang;
                p.z += outward.y * overhang;
            }
            p.y = roofY;
            return p;
        }

        static bool IsSimplePolygon(System.Collections.Generic.List<Vector2> p)
        {
            // Checks every pair of non-adjacent edges, O(n²). Pairs that share a vertex are
            // skipped, including the last edge and the first. Touching or collinear edges do not
            // count as crossings.
            if (p == null || p.Count < 3) return false;
            int n = p.Count;
            for (int a = 0; a < n; a++)
            {
                Vector2 a1 = p[a], a2 = p[(a + 1) % n];
                for (int b = a + 1; b < n; b++)
                {
                    if (b == a || (b + 1) % n == a) continue;
                    if ((a + 1) % n == b) continue;
                    if (SegmentsIntersect(a1, a2, p[b], p[(b + 1) % n])) return false;
                }
            }
            return true;
        }

        static bool SegmentsIntersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross2(b - a, c - a);
            float d2 = Cross2(b - a, d - a);
            float d3 = Cross2(d - c, a - c);
            float d4 = Cross2(d - c, b - c);
            // Only a proper crossing counts: each segment's endpoints must lie on strictly
            // opposite sides of the other's line, with cross values beyond ±0.001.
            return ((d1 > 0.001f && d2 < -0.001f) || (d1 < -0.001f && d2 > 0.001f)) &&
                   ((d3 > 0.001f && d4 < -0.001f) || (d3 < -0.001f && d4 > 0.001f));
        }

        static float Cross2(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

        /// <summary>
        /// Returns the shoelace area, positive for counter-clockwise order. The unit square (0,0),
        /// (1,0), (1,1), (0,1) gives 0.5·(0 + 1 + 1 + 0) = 1.
        /// </summary>
        static float SignedArea(System.Collections.Generic.List<Vector2> p)
        {
            float a = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                var c = p[i];
                var d = p[(i + 1) % p.Count];
                a += c.x * d.y - d.x * c.y;
            }
            return a * 0.5f;
        }

        static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            // The point is inside or on the boundary when the three edge tests never have opposite
            // signs. This works for either triangle orientation.
            bool hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(hasNeg && hasPos);
        }
    }
}
