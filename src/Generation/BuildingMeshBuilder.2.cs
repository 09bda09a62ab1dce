using System;
using System.Collections.Generic;
using RENMETO.Core;
using RENMETO.Data;
using UnityEngine;

namespace RENMETO.Generation
{
    public static class BuildingMeshBuilder
    {
        private static List<Vector2> CleanFlat(List<Vector2> p)
        {
            var c = new List<Vector2>(p);
            if (c.Count > 1)
            {
                // Drops a closing vertex that repeats the first one, within 0.01 units, so the
                // ring is treated as implicitly closed.
                Vector2 d = c[0] - c[c.Count - 1];
                if (d.x * d.x + d.y * d.y < 0.0001f) c.RemoveAt(c.Count - 1);
            }
            for (int i = c.Count - 1; i > 0; i--)
            {
                Vector2 e = c[i] - c[i - 1];
                // Removes vertices closer than 0.05 units to their predecessor. The walk runs
                // backwards so removing one doesn't shift the indexes still to be checked.
                if (e.x * e.x + e.y * e.y < 0.0025f) c.RemoveAt(i);
            }
            bool removed = true; int pass = 0;
            // Removes at most one vertex per pass and at most four in all, and never goes below 3
            // vertices.
            while (removed && c.Count > 3 && pass++ < 4)
            {
                removed = false;
                for (int i = 0; i < c.Count; i++)
                {
                    Vector2 a = c[(i - 1 + c.Count) % c.Count], b = c[i], d = c[(i + 1) % c.Count];
                    Vector2 e1 = b - a, e2 = d - b;
                    // Drops a vertex whose edges are very short or nearly collinear, where the
                    // cross product is under 0.01. Such spikes produce sliver walls and break ear
                    // clipping.
                    if (e1.sqrMagnitude < 0.0025f || e2.sqrMagnitude < 0.0025f ||
                        Mathf.Abs(e1.x * e2.y - e1.y * e2.x) < 0.01f) { c.RemoveAt(i); removed = true; break; }
                }
            }
            return c;
        }

        public static bool BuildLocalBatched(RENMETO.Data.BuildingData bd, Transform tileRoot, CelestialBody body,
            Material farMat, Material midMat, bool detailed, bool textured, BakedTileBatches acc,
            Vector3d eastW, Vector3d northW)
        {
            if (bd == null || bd.footprint == null || bd.footprint.Count < 3) return false;
            if (tileRoot == null || body == null || acc == null) return false;
            var kind = BuildingClassifier.Classify(bd);
            float h = BuildingClassifier.HeightFor(bd, kind);
            h = CoordinateConverter.ScaleMeters(h);
            // Only estimated heights get varied, by a factor between 0.86 and 1.18. Tagged heights
            // stay as given.
            if (!HasTaggedHeight(bd)) h *= Mathf.Lerp(0.86f, 1.18f, Hash01(bd.id, 11));
            float minH = Mathf.Max(0.5f, CoordinateConverter.ScaleMeters(4f));
            // [IMG:CONSISTENT] Height cap for plausible in-game buildings.
            float maxH = Mathf.Max(minH, CoordinateConverter.ScaleMeters(200f));
            if (h < minH) h = minH;
            if (h > maxH) h = maxH;
            // Centroid of the footprint in latitude/longitude.
            double clat = 0, clonR = 0; int cc = 0;
            foreach (var ll in bd.footprint)
            {
                if (ll == null || ll.Length < 2) continue;
                clat += ll[0]; clonR += ll[1]; cc++;
            }
            // Fewer than 3 usable coordinate pairs cannot form a footprint.
            if (cc < 3) return false;
            clat /= cc; clonR /= cc;
            Vector3d cw = CoordinateConverter.GetTerrainSurfacePosition(body, clat, clonR);
            if (!MeshGuard.IsValidWorld(cw)) return false;
            // Transform the world centroid into tileRoot's local space FIRST.
            Vector3 centerLocal = tileRoot.InverseTransformPoint(new Vector3((float)cw.x, (float)cw.y, (float)cw.z));
            if (!MeshGuard.IsValidLocal(centerLocal)) return false;
            // East/north tangent directions, converted from world space into tileRoot
            // local space and normalized.
            Vector3 axesEast, axesNorth;
            try
            {
                Vector3 eL = tileRoot.InverseTransformDirection(new Vector3((float)eastW.x, (float)eastW.y, (float)eastW.z));
                Vector3 nL = tileRoot.InverseTransformDirection(new Vector3((float)northW.x, (float)northW.y, (float)northW.z));
                axesEast = eL.normalized;
                axesNorth = nL.normalized;
            }
            catch { return false; }
            // A zero-length direction normalizes to zero, so this rejects tangent axes that are
            // missing or degenerate.
            if (axesEast.sqrMagnitude < 0.5f || axesNorth.sqrMagnitude < 0.5f) return false;
            double mLon = CoordinateConverter.LongitudeMetersPerDegree(clat);
            double mLat = CoordinateConverter.LatitudeMetersPerDegree;
            // Lift for footprint above the terrain AT the centroid, in tileRoot local.
            float centerLift = centerLocal.y + 0.15f;
            // Project every footprint vertex into the tangent plane as an offset from the
            // centroid, then add that offset to centerLocal.
            var pLocalCyl = new List<Vector2>();  // x,z in local space for roof/UV
            foreach (var ll in bd.footprint)
            {
                if (ll == null || ll.Length < 2) continue;
                double dlon = ll[1] - clonR;
                while (dlon > 180) dlon -= 360; while (dlon < -180) dlon += 360;
                float dx = (float)(dlon * mLon);
                float dy = (float)((ll[0] - clat) * mLat);
                Vector3 local = axesEast * dx + axesNorth * dy;
                float lx = (centerLocal.x + local.x);   // x of the local vertex
                float lz = (centerLocal.z + local.z);   // z of the local vertex
                if (float.IsNaN(lx) || float.IsNaN(lz) || float.IsInfinity(lx) || float.IsInfinity(lz)) return false;
                // Rejects vertices more than 5000 units from the tile origin in x or z.
                if (Mathf.Abs(lx) > 5000 || Mathf.Abs(lz) > 5000) return false;
                pLocalCyl.Add(new Vector2(lx, lz));
            }
            var flat = CleanFlat(pLocalCyl);
            if (flat.Count < 3) return false;
            // Shrink polygon slightly toward centroid to prevent z-fighting with terrain mesh.
            // The factor lies between 0.96 and 1.0, picked per building.
            Vector2 fc = Vector2.zero;
            foreach (var p in flat) fc += p;
            fc /= flat.Count;
            // Pulls every vertex toward the centroid by a per-building factor. For example, at
            // 0.98 a vertex 10 units out moves to 9.8.
            float shrink = Mathf.Lerp(0.96f, 1.00f, Hash01(bd.id, 17));
            for (int i = 0; i < flat.Count; i++)
                flat[i] = fc + (flat[i] - fc) * shrink;
            // Forces counter-clockwise order (positive area). The ear clipping in AppendFlatCap
            // only accepts ears with a positive cross product.
            if (SignedArea(flat) < 0) flat.Reverse();
            // Centered-shoelace area (offsets from centroid, not absolute) — bounded geometry.
            double area = 0;
            // Taking vertices relative to the centroid keeps the products small, so float
            // precision holds even far from the tile origin.
            for (int i = 0; i < flat.Count; i++) { Vector2 a = flat[i] - fc, b = flat[(i + 1) % flat.Count] - fc; area += a.x * b.y - b.x * a.y; }
            area = Math.Abs(area) * 0.5;
            // Rejects footprints under 4 or over 200000 square local units.
            if (area < 4 || area > 200000) return false;
            // The self-intersection test is quadratic in vertex count, and this limit keeps it
            // cheap.
            if (flat.Count > 32) return false;
            if (!IsSimplePolygon(flat)) return false;
            // [IMG] Texture tier: prefer tagged texType for this building; generic fallback.
            string preferred = bd.buildingType;
            if (kind == BuildingKind.Generic) preferred = "house";
            else if (kind == BuildingKind.Residential && h < CoordinateConverter.ScaleMeters(9f)) preferred = "house";
            else if (string.IsNullOrEmpty(preferred)) preferred = "residential";
            acc.usedTexTypes.Add(preferred);
            // Walls: mid material when textured, far material otherwise.
            var bodyMat = SharedMats.WallMatFor(preferred, bd.id, textured ? midMat : farMat, textured);
            AppendWalls(acc, bodyMat, preferred, flat, centerLift, h, kind, bd.id);
            var roofMat = SharedMats.RoofMatFor(preferred, bd.id, textured);
            // Pitched roofs need exactly four corners. Other shapes always get a flat cap.
            bool hasGabledType = detailed && flat.Count == 4 &&
                (kind == BuildingKind.House || kind == BuildingKind.Religious ||
                 (kind == BuildingKind.Residential && h < 22f));
            bool hip = hasGabledType && Hash01(bd.id, 23) > 0.55f;
            bool roofDone = false;
            if (hasGabledType) {
                roofDone = AppendGableRoof(acc, roofMat, flat, centerLift, h, bd.id, hip);
                // Falls back to a flat cap when the quad fails the gable layout checks, so the
                // building never ends up without a roof.
                if (!roofDone) AppendFlatCap(acc, roofMat, flat, centerLift, h);
            } else {
                AppendFlatCap(acc, roofMat, flat, centerLift, h);
            }
            if (detailed)
                AppendArchitecturalDetails(acc, flat, fc, centerLift, h, kind, bd.id);
            return true;
        }

        // WALL BAYS: each wall is one quad whose U range is taken from successive
        // bays of the facade layout (in 512 px atlas units), so the texture lines up
        // with the atlas bay boundaries. U may be mirrored per building and V may be
        // flipped; V spans (h + 0.5) / 48 starting at a per-building offset.
        static void AppendWalls(BakedTileBatches acc, Material mat, string texType, List<Vector2> flat, float baseY, float h, BuildingKind kind, long id)
        {
            int n = flat.Count; if (n < 3) return;
            // Wall length mapped onto one 512 px atlas width: 96 m or 64 m depending on kind.
            float bay = (kind == BuildingKind.Generic || kind == BuildingKind.Residential || kind == BuildingKind.Religious || kind == BuildingKind.Agricultural || kind == BuildingKind.Industrial) ? 96f : 64f;
            
            // Get facade layout for the resolved texture type.
            var layout = SharedMats.GetFacadeLayout(texType);
            int numBays = layout.bayX0.Length;
            // Picks a per-building starting bay, so buildings that share a texture type begin at
            // different points of the facade.
            int baseBayIdx = (int)(Hash01(id, 77) * numBays);
            // Random vertical UV offset per building; generic buildings stay at 0.
            float uvYBase = kind == BuildingKind.Generic ? 0f : Hash01(id, 79);
            bool mirroredMat = Hash01(id, 91) < 0.5f;
            // Layout flip: swap the V coordinates of wall bottom and top.
            bool mirroredLayout = kind != BuildingKind.Generic && Hash01(id, 93) < 0.35f;
            // For example, h = 10 gives 10.5 / 48, about 0.22 of V.
            float uvVOn = (h + 0.5f) / 48f;  // V coordinate for wall top (vanilla-approx)

            // The wall starts 0.5 below the footprint lift, which covers small gaps where the
            // terrain dips under the building.
            float bottomY = baseY - 0.5f;
            float topY = baseY + h;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = flat[i], b = flat[(i + 1) % n];
                float wallLen = Vector2.Distance(a, b);
                if (wallLen < 0.05f) continue;
                // Compute this section's bay structure: how many tile-aligned bays.
                float uvTotal = Mathf.Clamp(wallLen / bay, 0.02f, 0.9f) * 512f;
                // Walk the atlas: grab successive bays starting from baseBayIdx until we
                // accumulate enough UV space to cover this wall section.
                int bayIdx = ((baseBayIdx % numBays) + numBays) % numBays;
                float uA = layout.bayX0[bayIdx];
                float uB = uA;
                int bayCount = 0;
                while (bayCount < 64)
                {
                    int ii = (bayIdx + bayCount) % numBays;
                    // Wrap check: avoid matching a lower bayX0 from a different bay offset.
                    if (bayCount > 0 && layout.bayX0[ii] < uA) break;
                    uB = layout.bayX1[ii];
                    bayCount++;
                    // Stops as soon as the collected bays cover the wall's share of the atlas. The
                    // wall may end up a little wider in U than it needs.
                    if (uB - uA >= uvTotal) break;
                }
                if (bayCount == 0) { bayCount = 1; uB = layout.bayX1[bayIdx]; }
                // The next wall starts two bays past where this one ended, so neighbouring walls
                // don't repeat the same facade strip.
                baseBayIdx = bayIdx + bayCount + 2;
                float aBand = uA / 512f;
                float bBand = uB / 512f;
                Vector3 va = new Vector3(a.x, bottomY, a.y), vb = new Vector3(a.x, topY, a.y);
                Vector3 vc = new Vector3(b.x, bottomY, b.y), vd = new Vector3(b.x, topY, b.y);
                float uL = mirroredMat ? bBand : aBand;
                float uR = mirroredMat ? aBand : bBand;
                float vAa = mirroredLayout ? uvYBase + uvVOn : uvYBase;
                float vBa = mirroredLayout ? uvYBase : uvYBase + uvVOn;
                acc.Tri(mat, va, vb, vd, new Vector2(uL, vAa), new Vector2(uL, vBa), new Vector2(uR, vBa));
                acc.Tri(mat, va, vd, vc, new Vector2(uL, vAa), new Vector2(uR, vBa), new Vector2(uR, vAa));
            }
        }

        static void AppendFlatCap(BakedTileBatches acc, Material mat, List<Vector2> footprint, float baseY, float h)
        {
            int n = footprint.Count; if (n < 3) return;
            var pts = new List<Vector2>(footprint);
            var remaining = new List<int>();
            for (int i = 0; i < n; i++) remaining.Add(i);
            var capIdx = new List<int>();
            int guard = 0;
            // Ear clipping. The guard caps the work at 500 clips.
            while (remaining.Count > 3 && guard++ < 500)
            {
                bool clipped = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    int ia = remaining[(i - 1 + remaining.Count) % remaining.Count];
                    int ib = remaining[i];
                    int ic = remaining[(i + 1) % remaining.Count];
                    Vector2 A = pts[ia], B = pts[ib], C = pts[ic];
                    float cross = (B.x - A.x) * (C.y - A.y) - (B.y - A.y) * (C.x - A.x);
                    // Skips reflex or degenerate corners, which cannot be ears of a
                    // counter-clockwise ring.
                    if (cross <= 0f) continue;
                    bool ok = true;
                    for (int k = 0; k < remaining.Count && ok; k++)
                    {
                        int pi = remaining[k];
                        if (pi == ia || pi == ib || pi == ic) continue;
                        // The boundary counts as inside here, so a vertex lying on the ear's edge
                        // also blocks it.
                        if (PointInTri(pts[pi], A, B, C)) ok = false;
                    }
                    if (!ok) continue;
                    // Emits the ear in the order opposite to the ring's, which sets the winding of
                    // the cap's face.
                    capIdx.Add(ia); capIdx.Add(ic); capIdx.Add(ib);
                    remaining.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (remaining.Count == 3) { capIdx.Add(remaining[0]); capIdx.Add(remaining[2]); capIdx.Add(remaining[1]); }
            else if (remaining.Count > 3) return;
            if (capIdx.Count == 0) return;
            // Puts the cap 0.05 above the wall tops to avoid z-fighting with the wall edges.
            float roofY = baseY + h + 0.05f;
            for (int k = 0; k < capIdx.Count; k += 3)
            {
                Vector2 a = pts[capIdx[k]], b = pts[capIdx[k + 1]], c = pts[capIdx[k + 2]];
                acc.Tri(mat, new Vector3(a.x, roofY, a.y), new Vector3(b.x, roofY, b.y), new Vector3(c.x, roofY, c.y),
                    new Vector2(a.x * 0.2f, a.y * 0.2f), new Vector2(b.x * 0.2f, b.y * 0.2f), new Vector2(c.x * 0.2f, c.y * 0.2f));
            }

            AppendFascia(acc, mat, pts, roofY, 0.35f);
        }

        // Fascia band around a ring at roof height, hanging down by 'drop'.
        // Used by flat and gabled roofs. Each face is oriented away from the ring's centroid.
        static void AppendFascia(BakedTileBatches acc, Material mat, List<Vector2> ring, float topY, float drop)
        {
            if (ring == null || ring.Count < 3) return;
            Vector2 c = Vector2.zero;
            foreach (var p in ring) c += p;
            c /= ring.Count;
            float bottomY = topY - drop;
            for (int i = 0; i < ring.Count; i++)
            {
                Vector2 a = ring[i], b = ring[(i + 1) % ring.Count];
                if ((a - b).sqrMagnitude < 0.0025f) continue;
                Vector3 va = new Vector3(a.x, bottomY, a.y);
                Vector3 va2 = new Vector3(a.x, topY, a.y);
                Vector3 vb = new Vector3(b.x, bottomY, b.y);
                Vector3 vb2 = new Vector3(b.x, topY, b.y);
                Vector2 mid = (a + b) * 0.5f;
                Vector3 outward = new Vector3(mid.x - c.x, 0f, mid.y - c.y);
                // A ring centered on this edge's midpoint has no outward direction, so any
                // horizontal one is used.
                if (outward.sqrMagnitude < 1e-8f) outward = Vector3.right;
                acc.TriOutward(mat, va, va2, vb2,
                    new Vector2(a.x * 0.2f, a.y * 0.2f), new Vector2(a.x * 0.2f, a.y * 0.2f), new Vector2(b.x * 0.2f, b.y * 0.2f), outward);
                acc.TriOutward(mat, va, vb2, vb,
                    new Vector2(a.x * 0.2f, a.y * 0.2f), new Vector2(b.x * 0.2f, b.y * 0.2f), new Vector2(b.x * 0.2f, b.y * 0.2f), outward);
            }
        }

        static bool AppendGableRoof(BakedTileBatches acc, Material mat, List<Vector2> footprint, float baseY, float h, long id, bool hip)
        {
            var outline = new List<Vector3>(4);
            foreach (var p in footprint) outline.Add(new Vector3(p.x, baseY, p.y));
            if (!TryGetGableLayout(outline, out int longEdge, out float width)) return false;

            Vector3 e0 = outline[longEdge];
            Vector3 e1 = outline[(longEdge + 1) % 4];
            Vector3 e2 = outline[(longEdge + 2) % 4];
            Vector3 e3 = outline[(longEdge + 3) % 4];
            Vector3 realCenter = (e0 + e1 + e3 + e2) * 0.25f;

            // For example, a width of 8 with a factor of 0.05 gives an overhang of 0.4, clamped to
            // the range 0.08 to 0.45.
            float overhang = Mathf.Clamp(width * Mathf.Lerp(0.035f, 0.075f, Hash01(id, 29)), 0.08f, 0.45f);
            // For example, a width of 8 at 0.3 gives a rise of 2.4, clamped to the range 0.5 to
            // 4.5.
            float rise = Mathf.Clamp(width * Mathf.Lerp(0.22f, 0.40f, Hash01(id, 31)), 0.5f, 4.5f);
            float roofY = baseY + h + Mathf.Lerp(0.04f, 0.12f, Hash01(id, 37));

            Vector3 eps0 = RoofEave(e0, realCenter, roofY, overhang);
            Vector3 eps1 = RoofEave(e1, realCenter, roofY, overhang);
            Vector3 eps2 = RoofEave(e2, realCenter, roofY, overhang);
            Vector3 eps3 = RoofEave(e3, realCenter, roofY, overhang);

            // The ridge ends are the midpoints of the two edges next to the long edge, so the
            // ridge runs parallel to the long edge.
            Vector3 ridgeA = (eps0 + eps3) * 0.5f;
            Vector3 ridgeB = (eps1 + eps2) * 0.5f;

            if (hip)
            {
                // Hipped roof: the ridge is shortened from both ends, so the end faces
                // become sloped triangles.
                Vector2 axisDir = new Vector2(e1.x - e0.x, e1.z - e0.z).normalized;
                float span = Vector2.Distance(new Vector2(e0.x, e0.z), new Vector2(e1.x, e1.z));
                // For example, a span of 10 gives an inset of 1.8. The upper clamp of 35% of the
                // span keeps the two shifted ends from crossing.
                float inset = Mathf.Clamp(span * 0.18f, 0.3f, span * 0.35f);
                Vector3 shift = new Vector3(axisDir.x * inset, 0f, axisDir.y * inset);
                ridgeA += shift;
                ridgeB -= shift;
            }

            ridgeA.y += rise;
            ridgeB.y += rise;

            Vector3 ridgeMid = (ridgeA + ridgeB) * 0.5f;
            Vector3 c0 = (eps0 + eps1 + ridgeA + ridgeB) * 0.25f;
            Vector3 c3 = (eps3 + eps2 + ridgeA + ridgeB) * 0.25f;
            Vector3 c1 = (eps0 + eps3 + ridgeA) * 0.33333334f;
            Vector3 c2 = (eps1 + eps2 + ridgeB) * 0.33333334f;
            Vector3 upHint = Vector3.up;

            // Adding "up" to the hint tips the slope faces upward even when their centers sit near
            // the ridge midpoint.
            AppendTriOut(acc, mat, eps0, ridgeB, eps1, c0 - ridgeMid + upHint);
            AppendTriOut(acc, mat, eps0, ridgeA, ridgeB, c0 - ridgeMid + upHint);
            AppendTriOut(acc, mat, eps3, eps2, ridgeB, c3 - ridgeMid + upHint);
            AppendTriOut(acc, mat, eps3, ridgeB, ridgeA, c3 - ridgeMid + upHint);
            // The end faces are oriented away from the footprint center.
            AppendTriOut(acc, mat, eps0, ridgeA, eps3, c1 - realCenter);
            AppendTriOut(acc, mat, eps1, eps2, ridgeB, c2 - realCenter);

            var eaves = new List<Vector2>(4);
            eaves.Add(new Vector2(eps0.x, eps0.z));
            eaves.Add(new Vector2(eps1.x, eps1.z));
            eaves.Add(new Vector2(eps2.x, eps2.z));
            eaves.Add(new Vector2(eps3.x, eps3.z));
            AppendFascia(acc, mat, eaves, roofY, 0.30f);
            return true;
        }

        static void AppendTriUV(BakedTileBatches acc, Material mat, Vector3 a, Vector3 b, Vector3 c)
        {
            acc.Tri(mat, a, b, c,
                new Vector2(a.x * 0.2f, a.z * 0.2f),
                new Vector2(b.x * 0.2f, b.z * 0.2f),
                new Vector2(c.x * 0.2f, c.z * 0.2f));
        }

        static void AppendTriOut(BakedTileBatches acc, Material mat, Vector3 a, Vector3 b, Vector3 c, Vector3 outwardHint)
        {
            // Triangle with planar UVs, oriented by TriOutward to face outwardHint.
            Vector2 uvA = new Vector2(a.x*0.2f, a.z*0.2f);
            Vector2 uvB = new Vector2(b.x*0.2f, b.z*0.2f);
            Vector2 uvC = new Vector2(c.x*0.2f, c.z*0.2f);
            acc.TriOutward(mat, a, b, c, uvA, uvB, uvC, outwardHint);
        }

        static void AppendBox(BakedTileBatches acc, Material mat, Vector3 center, Vector3 size)
        {
            if (mat == null) return;
            float hx = size.x * 0.5f, hy = size.y * 0.5f, hz = size.z * 0.5f;
            Vector2 uv = Vector2.zero;
            BakedQuad(acc, mat, center + new Vector3(hx, -hy, hz), center + new Vector3(hx, -hy, -hz), center + new Vector3(hx, hy, -hz), center + new Vector3(hx, hy, hz), uv);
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

        static void AppendCylinder(BakedTileBatches acc, Material mat, Vector3 baseCenter, float radius, float height, int segments)
        {
            if (mat == null || radius <= 0f || height <= 0f) return;
            // The segment count is clamped to the range 5 to 20.
            if (segments < 5) segments = 5;
            if (segments > 20) segments = 20;
            Vector2 uv = Vector2.zero;
            Vector3 lastBottom = Vector3.zero, lastTop = Vector3.zero, firstBottom = Vector3.zero, firstTop = Vector3.zero;
            // Runs to segments inclusive, so the last side joins back to the first vertex.
            for (int i = 0; i <= segments; i++)
            {
                int seg = i % segments;
                float angle = Mathf.PI * 2f * seg / segments;
                Vector3 bottom = baseCenter + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Vector3 top = bottom + new Vector3(0f, height, 0f);
                if (i == 0) { firstBottom = bottom; firstTop = top; }
                else { acc.Tri(mat, lastBottom, lastTop, top, uv, uv, uv); acc.Tri(mat, lastBottom, top, bottom, uv, uv, uv); }
                lastBottom = bottom; lastTop = top;
            }
            Vector3 bCenter = baseCenter, topCenter = baseCenter + new Vector3(0f, height, 0f);
            Vector3 prevB = firstBottom, prevT = firstTop;
            for (int i = 1; i <= segments; i++)
            {
                int seg = i % segments;
                float angle = Mathf.PI * 2f * seg / segments;
                Vector3 bottom = baseCenter + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Vector3 top = bottom + new Vector3(0f, height, 0f);
                acc.Tri(mat, bCenter, prevB, bottom, uv, uv, uv);
                acc.Tri(mat, topCenter, top, prevT, uv, uv, uv);
                prevB = bottom; prevT = top;
            }
        }

        static void AppendArchitecturalDetails(BakedTileBatches acc, List<Vector2> flat, Vector2 centroid, float baseY, float h, BuildingKind kind, long id)
        {
            if (flat == null || flat.Count < 3) return;
            float minX = flat[0].x, maxX = flat[0].x, minZ = flat[0].y, maxZ = flat[0].y;
            for (int i = 1; i < flat.Count; i++)
            {
                if (flat[i].x < minX) minX = flat[i].x; if (flat[i].x > maxX) maxX = flat[i].x;
                if (flat[i].y < minZ) minZ = flat[i].y; if (flat[i].y > maxZ) maxZ = flat[i].y;
            }
            float w = maxX - minX, d = maxZ - minZ;
            float cx = centroid.x, cz = centroid.y;
            Material trimMat = SharedMats.DetailMat("trim");
            if (kind == BuildingKind.Stadium)
            {
                float disk = Mathf.Clamp(Mathf.Min(w, d) * 0.32f, 4f, 35f);
                // The disk radius is 32% of the smaller bounding side, clamped to the range 4 to
                // 35.
                AppendCylinder(acc, SharedMats.DetailMat("stadium"), new Vector3(cx, baseY + h + 0.1f, cz), disk, 1.2f, 16);
                float ox = Mathf.Max(disk * 0.8f, 3f), oz = Mathf.Max(disk * 0.8f, 3f);
                for (int corner = 0; corner < 4; corner++)
                {
                    float px = cx + (corner < 2 ? -ox : ox), pz = cz + (corner % 2 == 0 ? -oz : oz);
                    // Each pole is 8 tall, centered 4 above the roof, so the sign box sits on its
                    // top.
                    AppendBox(acc, trimMat, new Vector3(px, baseY + h + 4f, pz), new Vector3(0.16f, 8f, 0.16f));
                    AppendBox(acc, SharedMats.DetailMat("sign"), new Vector3(px, baseY + h + 8f, pz), new Vector3(0.55f, 0.25f, 0.55f));
                }
                return;
            }
            bool isGabledType = kind == BuildingKind.House || kind == BuildingKind.Religious
                || (kind == BuildingKind.Residential && h < 22f && flat.Count == 4);
            if (!isGabledType)
            {
                if (kind == BuildingKind.Industrial || kind == BuildingKind.Civic)
                {
                    // Only footprints over 10 x 10 qualify, and then only about 18% of them get
                    // the rooftop tank.
                    if (w > 10f && d > 10f && Hash01(id, 127) > 0.82f)
                    {
                        float r = Mathf.Clamp(Mathf.Min(w, d) * 0.12f, 1f, 3.5f);
                        float y = Mathf.Clamp(h * 0.12f, 2.5f, 5f);
                        float px = (minX + maxX) * 0.5f, pz = (minZ + maxZ) * 0.5f;
                        float roofY = baseY + h;
                        Material waterMat = SharedMats.DetailMat("water");
                        float ox2 = r * 0.62f, oz2 = r * 0.62f;
                        AppendBox(acc, trimMat, new Vector3(px - ox2, roofY + y * 0.5f, pz - oz2), new Vector3(0.18f, y, 0.18f));
                        AppendBox(acc, trimMat, new Vector3(px + ox2, roofY + y * 0.5f, pz - oz2), new Vector3(0.18f, y, 0.18f));
                        AppendBox(acc, trimMat, new Vector3(px - ox2, roofY + y * 0.5f, pz + oz2), new Vector3(0.18f, y, 0.18f));
                        AppendBox(acc, trimMat, new Vector3(px + ox2, roofY + y * 0.5f, pz + oz2), new Vector3(0.18f, y, 0.18f));
                        AppendCylinder(acc, waterMat, new Vector3(px, roofY + y, pz), r, r * 1.3f, 12);
                        AppendBox(acc, trimMat, new Vector3(px, roofY + y + r * 1.3f, pz), new Vector3(r * 1.5f, 0.16f, r * 1.5f));
                    }
                }
            }
            if (kind == BuildingKind.Commercial || kind == BuildingKind.Civic)
            {
                // Only buildings taller than 8 qualify, and then only about 52% of them get a
                // billboard.
                if (h > 8f && Hash01(id, 131) > 0.48f)
                {
                    float bw = Mathf.Clamp(w * 0.55f, 3f, 10f);
                    float bhH = Mathf.Clamp(bw * 0.32f, 1.2f, 3.5f);
                    float by = Mathf.Clamp(h * 0.62f, 5f, 14f);
                    Material bMat = SharedMats.DetailMat("billboard");
                    // The billboard stands just outside the footprint's minimum-z side.
                    float px = cx, pz = minZ - 0.18f;
                    AppendBox(acc, trimMat, new Vector3(px - bw * 0.35f, baseY + by * 0.5f, pz), new Vector3(0.16f, by, 0.16f));
                    AppendBox(acc, trimMat, new Vector3(px + bw * 0.35f, baseY + by * 0.5f, pz), new Vector3(0.16f, by, 0.16f));
                    AppendBox(acc, bMat, new Vector3(px, baseY + by, minZ - 0.2f), new Vector3(bw, bhH, 0.14f));
                    AppendBox(acc, SharedMats.DetailMat("sign"), new Vector3(px, baseY + by + bhH * 0.2f, minZ - 0.29f), new Vector3(bw * 0.76f, 0.12f, 0.03f));
                }
            }
            if (kind == BuildingKind.Skyscraper && h > 35f)
            {
                float labelH = Mathf.Clamp(h * 0.08f, 4f, 12f);
                AppendCylinder(acc, trimMat, new Vector3(cx, baseY + h + 0.1f, cz), 0.1f, labelH, 8);
                AppendBox(acc, SharedMats.DetailMat("sign"), new Vector3(cx, baseY + h + labelH, cz), new Vector3(0.35f, 0.35f, 0.35f));
            }
        }

        static bool HasTaggedHeight(BuildingData bd)
        {
            if (bd.tags == null) return false;
            return bd.tags.ContainsKey("height") || bd.tags.ContainsKey("building:levels") || bd.tags.ContainsKey("levels");
        }

        /// <summary>
        /// Deterministic per-building random value in [0, 1]. Each feature uses its own salt so its
        /// choices stay independent of the others.
        /// </summary>
        static float Hash01(long id, int salt)
        {
            // Mixes the high and low 32 bits of the id with a salted offset, so ids that differ
            // only in their upper bits still give different values.
            int hash = unchecked((int)((uint)id ^ (uint)(id >> 32)) + (salt * unchecked((int)0x9E3779B9)));
            // Each xor-shift and multiply step spreads the bits, so nearby ids and nearby salts
            // give unrelated outputs.
            hash = unchecked((hash ^ (int)((uint)hash >> 16)) * 0x7feb352d);
            hash = unchecked((hash ^ (int)((uint)hash >> 15)) * unchecked((int)0x846ca68b));
            hash = hash ^ (int)((uint)hash >> 16);
            // Keeps only the low 24 bits, which a float holds exactly, and maps them to the range
            // 0 to 1 inclusive. The same id and salt always give the same value, so a building
            // looks the same every time its tile is rebuilt.
            return (hash & 0x00ffffff) / 16777215f;
        }
        static bool TryGetGableLayout(List<Vector3> pts, out int longEdge, out float width)
        {
            longEdge = 0; width = 0f;
            if (pts == null || pts.Count != 4) return false;
            var e = new Vector2[4]; var len = new float[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = pts[i], b = pts[(i + 1) % 4];
                e[i] = new Vector2(b.x - a.x, b.z - a.z);
                len[i] = e[i].magnitude;
                // Every edge must be at least 1 unit long.
                if (len[i] < 1f) return false;
            }
            for (int i = 0; i < 4; i++)
            {
                Vector2 u = e[i], v = e[(i + 1) % 4];
                // Every corner must turn left by a clear margin, so the quad is convex and
                // counter-clockwise.
                if ((u.x * v.y - u.y * v.x) <= 0.01f) return false;
            }
            // Picks the pair of opposite edges with the larger total length as the long edges.
            longEdge = (len[0] + len[2] >= len[1] + len[3]) ? 0 : 1;
            int oppEdge = (longEdge + 2) % 4;
            float lenA = len[longEdge], lenB = len[oppEdge];
            // The two long edges must differ by no more than 30% of the longer one.
            if (Mathf.Abs(lenA - lenB) > Mathf.Max(lenA, lenB) * 0.30f) return false;
            Vector2 du = e[longEdge].normalized;
            Vector2 dv = e[(longEdge + 1) % 4].normalized;
            if (Mathf.Abs(Vector2.Dot(du, dv)) > 0.35f) return false;             // adjacent edge roughly perpendicular
            if (Mathf.Abs(Vector2.Dot(e[oppEdge].normalized, du)) < 0.85f) return false; // opposite edge parallel to long edge
            if (Mathf.Abs(Vector2.Dot(e[(longEdge + 3) % 4].normalized, dv)) < 0.85f) return false;

            Vector3 midL = (pts[longEdge] + pts[(longEdge + 3) % 4]) * 0.5f;
            Vector3 midS = (pts[(longEdge + 1) % 4] + pts[(longEdge + 2) % 4]) * 0.5f;
            // Distance between the midpoints of the two edges adjacent to the long edge.
            width = Vector2.Distance(new Vector2(midL.x, midL.z), new Vector2(midS.x, midS.z));
            return width >= 1f;
        }

        static Vector3 RoofEave(Vector3 p, Vector3 center, float roofY, float overhang)
        {
            Vector2 o = new Vector2(p.x - center.x, p.z - center.z);
            if (o.sqrMagnitude > 0.001f)
            {
                o.Normalize();
                p.x += o.x * overhang;
                p.z += o.y * overhang;
            }
            p.y = roofY;
            return p;
        }


        static bool IsSimplePolygon(List<Vector2> p)
        {
            if (p == null || p.Count < 3) return false;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % p.Count];
                for (int k = i + 1; k < p.Count; k++)
                {
                    // Skips pairs of neighbouring edges, which always share a vertex.
                    if (k == i || (k + 1) % p.Count == i || (i + 1) % p.Count == k) continue;
                    Vector2 c = p[k], d = p[(k + 1) % p.Count];
                    if (SegmentsIntersect(a, b, c, d)) return false;
                }
            }
            return true;
        }
        static bool SegmentsIntersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float c1 = Cross2(b - a, c - a);
            float c2 = Cross2(b - a, d - a);
            float c3 = Cross2(d - c, a - c);
            float c4 = Cross2(d - c, b - c);
            // Only a strict crossing beyond a 0.001 tolerance counts. Touching or collinear
            // overlaps pass.
            return ((c1 > 0.001f && c2 < -0.001f) || (c1 < -0.001f && c2 > 0.001f)) && ((c3 > 0.001f && c4 < -0.001f) || (c3 < -0.001f && c4 > 0.001f));
        }
        static float Cross2(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
        static float SignedArea(List<Vector2> p)
        {
            float area = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 a = p[i];
                Vector2 b = p[(i + 1) % p.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return area * 0.5f;
        }
        static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(hasNeg && hasPos);
        }
    }
}
