/*
 * Turns a road's latitude/longitude polyline into raised ribbon meshes under a tile transform.
 * Each build clips every segment to a square around the tile centre and samples terrain heights
 * along the clipped part into one or more strips. It then inserts midpoints where terrain bulges
 * above neighbouring samples and turns each strip into a five-column ribbon mesh, parented under
 * one root that stays inactive until every strip is processed. The coroutine form yields whenever
 * an 8 ms per-frame budget, shared by all builds, is spent, and checks the tile and body again
 * after resuming. The synchronous BuildLocal drives the same coroutine to the end without budget
 * yields. Materials, the procedural stripe texture and found texture paths are static, shared by
 * all builds until Cleanup releases them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RENMETO.Core;
using RENMETO.Data;
using UnityEngine;

namespace RENMETO.Generation
{
    /// <summary>
    /// Builds road ribbon meshes from nav-network polylines.
    /// Heights come from CoordinateConverter.GetTerrainHeight so roads match the tile ground.
    /// </summary>
    public static class RoadMeshBuilder
    {
        /// <summary>
        /// Minimum lift in local units along the surface normal. BuildStripMesh takes the larger of
        /// this and the caller's baseOffset, so a smaller offset has no effect.
        /// </summary>
        internal const float RoadLift = 0.5f;
        /// <summary>
        /// Per-build state passed through sampling and meshing: the road (for log text), a height
        /// cache, a once-per-build slow-sample warning flag, whether the frame budget applies, and
        /// the tile square used for clipping.
        /// </summary>
        private class BuildState
        {
            public RoadData road;
            /// <summary>
            /// Keys are exact (lat, lon) pairs, so only identical coordinates hit. MakePoint
            /// returns segment endpoints unchanged so that a joint shared by two segments is
            /// sampled once. The cache is cleared wholesale at 4096 entries.
            /// </summary>
            public readonly Dictionary<KeyValuePair<double, double>, double> heights = new Dictionary<KeyValuePair<double, double>, double>();
            public bool slowSampleWarned;
            public bool incremental;
            public double tileLat;
            public double tileLon;
            public double halfSize;
        }
        /// <summary>
        /// lat, lon and height are the lasting sample. world is derived and is overwritten by
        /// RefreshPoint whenever it is needed, because the body's world position can change between
        /// frames.
        /// </summary>
        private class RoadPoint
        {
            public double lat;
            public double lon;
            public double height;
            public Vector3d world;
        }

        /// <summary>
        /// Target distance between samples along a clipped segment, in world units; each segment
        /// gets 1 to 64 steps.
        /// </summary>
        const float RoadSampleSpacing = 1f;
        /// <summary>
        /// Half-size of the clip square, in the metre space of TryClipSegment, used when the tile
        /// centre is read from tileRoot.
        /// </summary>
        const float TileRoadRadius = 1000f;
        /// <summary>
        /// A strip is split at this many samples. The last sample also opens the next strip, so the
        /// two meshes meet.
        /// </summary>
        const int MaxRoadSamples = 1024;
        /// <summary>
        /// Timestamp of the first budget check in the current frame. It is static, so concurrent
        /// builds share one budget per frame.
        /// </summary>
        static long budgetStart = 0;

        /// <summary>
        /// Returns true while less than 8 ms have passed since the first check in this frame.
        /// Example: the first call in frame 100 sets the start; a call 9 ms later in the same frame
        /// returns false, and the caller yields null and retries. Once frameCount differs, the
        /// window restarts. Non-incremental builds skip the clock.
        /// </summary>
        static bool TrySpendBudget(BuildState state)
        {
            if (!state.incremental) return true;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (budgetFrame != Time.frameCount) { budgetFrame = Time.frameCount; budgetStart = now; }
            return ((now - budgetStart) / (double)System.Diagnostics.Stopwatch.Frequency) < 0.008;
        }
        static int budgetFrame = -1;
        static Material sharedRoadMat;
        static Material sharedFlatRoadMat;
        static Texture2D roadTex; // shared asphalt stripe
        /// <summary>
        /// Set once a file texture load has been queued, and it stays set after a successful
        /// callback. This keeps every later road build from queueing its own load.
        /// </summary>
        static bool roadTexQueued = false;
        /// <summary>
        /// Null until the first textured material is created, and null again after Cleanup.
        /// </summary>
        internal static Texture2D SharedRoadTexture { get { return roadTex; } }

        /// <summary>
        /// Returns one shared material per textured flag. templateMat only matters on the first
        /// call for that flag; later calls get the cached instance whatever template is passed. The
        /// first textured material also creates the procedural stripe texture.
        /// </summary>
        static Material GetRoadMat(Material templateMat, string hw, bool textured)
        {
            if (textured && sharedRoadMat != null) return sharedRoadMat;
            if (!textured && sharedFlatRoadMat != null) return sharedFlatRoadMat;
            Material m = templateMat != null
                ? new Material(templateMat)
                : new Material(Shader.Find("Standard"));
            if (textured)
            {
                m.color = new Color(0.52f, 0.53f, 0.55f);
                roadTex = MakeRoadTex();
                m.mainTexture = roadTex;
            }
            else
            {
                m.color = new Color(0.23f, 0.23f, 0.24f);
                m.mainTexture = null;
            }
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry; // opaque geometry queue
            // Any exception from setting _ZWrite is swallowed, so material creation still finishes
            // and caches the material.
            try { m.SetInt("_ZWrite", 1); } catch { }
            if (textured) sharedRoadMat = m;
            else sharedFlatRoadMat = m;
            return textured ? sharedRoadMat : sharedFlatRoadMat;
        }
        /// <summary>
        /// Procedural 256x64 asphalt. Each texel gets a small fixed offset n = ((19x + 7y) mod 17 −
        /// 8) × 0.003, between −0.024 and +0.024. For example, x=1, y=0 gives (2 − 8) × 0.003 =
        /// −0.018.
        /// </summary>
        static Texture2D MakeRoadTex()
        {
            int w = 256, h = 64;
            var t = new Texture2D(w, h, TextureFormat.RGB24, true);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float n = ((x * 19 + y * 7) % 17 - 8) * 0.003f;
                    var c = new Color(0.25f + n, 0.25f + n, 0.26f + n);
                    // The two rows at each edge (y 0–1 and 62–63) are darkened to 82%. These land
                    // on the road's outer edges, because ribbon UV.y runs from 0 at the left edge
                    // to 1 at the right.
                    if (y < 2 || y > h - 3) c *= 0.82f;
                    t.SetPixel(x, y, c);
                }
            // Uploads the pixels and regenerates the mipmaps.
            t.Apply(true);
            // Repeat wrapping lets UV.x, which grows with road length, tile the stripe along the
            // road.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            return t;
        }

        /// <summary>
        /// Build a local-space mesh for one RoadData, parented to tileRoot.
        /// Height comes from CoordinateConverter.GetTerrainHeight.
        /// </summary>
        public static GameObject BuildLocal(RoadData rd, Transform tileRoot,
            CelestialBody body, Material roadMat)
        {
            // Synchronous, textured, with the default lift.
            return BuildLocal(rd, tileRoot, body, roadMat, true, RoadLift);
        }

        /// <summary>
        /// Runs the coroutine non-incrementally to the end in one call and returns what onComplete
        /// received. The result is null for too few points or when no strip yields a valid mesh. It
        /// is also null when tileRoot or body is null, because the routine then exits without
        /// calling back.
        /// </summary>
        public static GameObject BuildLocal(RoadData rd, Transform tileRoot,
            CelestialBody body, Material roadMat, bool textured, float baseOffset = RoadLift)
        {
            GameObject result = null;
            var it = BuildLocalRoutine(rd, tileRoot, body, roadMat, go => result = go, textured, baseOffset, false);
            while (it.MoveNext()) { }
            return result;
        }

        /// <summary>
        /// Coroutine form that reads the tile centre from tileRoot and uses TileRoadRadius. It
        /// yields null to spread work over frames.
        /// </summary>
        public static IEnumerator BuildLocalRoutine(RoadData rd, Transform tileRoot,
            CelestialBody body, Material roadMat, Action<GameObject> onComplete,
            bool textured = true, float baseOffset = RoadLift)
        {
            return BuildLocalRoutine(rd, tileRoot, body, roadMat, onComplete, textured, baseOffset, true);
        }

        /// <summary>
        /// Coroutine form with an explicit tile centre and clip half-size.
        /// </summary>
        public static IEnumerator BuildLocalRoutine(RoadData rd, Transform tileRoot,
            CelestialBody body, Material roadMat, double tileLat, double tileLon,
            double halfSize, Action<GameObject> onComplete,
            bool textured = true, float baseOffset = RoadLift)
        {
            return BuildLocalRoutine(rd, tileRoot, body, roadMat, tileLat, tileLon, halfSize, onComplete, textured, baseOffset, true);
        }

        static IEnumerator BuildLocalRoutine(RoadData rd, Transform tileRoot,
            CelestialBody body, Material roadMat, Action<GameObject> onComplete,
            bool textured, float baseOffset, bool incremental)
        {
            // The tile centre is read from tileRoot's world position once, at the start. It is not
            // read again if the tile moves while the build runs.
            if (tileRoot == null || body == null) yield break;
            var inner = BuildLocalRoutine(rd, tileRoot, body, roadMat,
                body.GetLatitude(tileRoot.position), body.GetLongitude(tileRoot.position),
                TileRoadRadius, onComplete, textured, baseOffset, incremental);
            while (inner.MoveNext()) yield return inner.Current;
        }

        static IEnumerator BuildLocalRoutine(RoadData rd, Transform tileRoot,
            CelestialBody body, Material roadMat, double tileLat, double tileLon,
            double halfSize, Action<GameObject> onComplete,
            bool textured, float baseOffset, bool incremental)
        {
            if (tileRoot == null || body == null) yield break;
            // A road with fewer than two points still reports completion with null, unlike a
            // missing tile or body, which exits silently.
            if (rd == null || rd.points == null || rd.points.Count < 2)
            {
                if (onComplete != null) onComplete(null);
                yield break;
            }

            var state = new BuildState { road = rd, incremental = incremental,
                tileLat = tileLat, tileLon = tileLon, halfSize = halfSize };

            var strips = new List<List<RoadPoint>>();

            // Sample the clipped polyline, then add midpoints on crests between
            // samples so the road does not visibly cut through terrain.
            IEnumerator sampling = SampleStrips(rd, body, tileRoot, strips, state);
            while (sampling.MoveNext()) yield return sampling.Current;
            // Checked again because sampling may have yielded across frames, during which the tile
            // or body could have been destroyed.
            if (tileRoot == null || body == null) yield break;

            IEnumerator refinement = SubdivideCrests(strips, body, tileRoot, state);
            while (refinement.MoveNext()) yield return refinement.Current;
            if (tileRoot == null || body == null) yield break;

            // Road width in metres for the highway type, converted by the scene scale.
            float width = CoordinateConverter.ScaleMeters(OsmTags.RoadWidth(rd.highwayType));
            Material mat = null;
            GameObject root = null;
            var created = new List<Mesh>();
            // Stays false until just before onComplete, so the finally block destroys a partly
            // built root and its meshes on any early exit, exception or disposal of the iterator.
            bool completed = false;

            try
            {
                for (int s = 0; s < strips.Count; s++)
                {
                    while (!TrySpendBudget(state))
                    {
                        if (tileRoot == null || body == null) yield break;
                        yield return null;
                    }
                    // created.Count > 0 with root == null means the root was destroyed during a
                    // yield (Unity's overloaded null test). The build then stops rather than
                    // parenting to a dead object.
                    if (tileRoot == null || body == null || (created.Count > 0 && root == null)) yield break;

                    List<RoadPoint> pts = strips[s];
                    if (pts.Count < 2) continue;

                    // Null means the strip failed placement, was too short or failed the bounds
                    // check. It is skipped and the other strips continue.
                    Mesh mesh = BuildStripMesh(pts, tileRoot, body, width, state.halfSize, baseOffset);
                    if (mesh == null) continue;
                    created.Add(mesh);

                    // The root and material are made only once a first valid mesh exists, so a
                    // road with no valid strip creates no GameObject. The root stays inactive so a
                    // half-built road is not drawn between frames.
                    if (root == null)
                    {
                        mat = GetRoadMat(roadMat, rd.highwayType, textured);
                        root = new GameObject("road_" + rd.id);
                        root.SetActive(false);
                        root.transform.SetParent(tileRoot, false);
                        root.transform.localPosition = Vector3.zero;
                        root.transform.localRotation = Quaternion.identity;
                    }

                    GameObject target = root;
                    if (strips.Count > 1)
                    {
                        // Independent visibility children prevent one malformed strip
                        // from hiding every valid strip of a clipped road.
                        target = new GameObject("segment");
                        target.transform.SetParent(root.transform, false);
                    }
                    MeshObject.Apply(target, mesh, mat, false, false);
                }

                if (tileRoot == null || body == null || (created.Count > 0 && root == null)) yield break;
                if (root != null)
                {
                    root.SetActive(true);
                    // Runs only when something was built. A loaded texture is written into the
                    // shared material, so it changes every road using that material.
                    QueueRoadTexture(rd, tileRoot, root, mat, textured);
                }
                completed = true;
                // root can still be null here when every strip was rejected.
                if (onComplete != null) onComplete(root);
            }
            finally
            {
                if (!completed)
                {
                    if (root != null) UnityEngine.Object.Destroy(root);
                    foreach (Mesh mesh in created)
                        if (mesh != null) UnityEngine.Object.Destroy(mesh);
                }
            }
        }

        /// <summary>
        /// Queues at most one file texture load at a time. If the callback finds the tile, root or
        /// material gone, it clears the flag so a later build can try again. Otherwise the flag
        /// stays set until Cleanup, and later roads reuse the shared material without loading.
        /// </summary>
        static void QueueRoadTexture(RoadData rd, Transform tileRoot, GameObject root,
            Material mat, bool textured)
        {
            // asphalt: cached local texture file only
            string p = textured ? CachedRoadPath(rd.highwayType) : null;
            if (textured && !string.IsNullOrEmpty(p) && !roadTexQueued)
            {
                try
                {
                    // Any exception from the queue is swallowed, and the road keeps the procedural
                    // texture.
                    var q = RENMETO.Streaming.TextureLoadQueue.Instance;
                    if (q != null) { roadTexQueued = true; q.EnqueueTextureLoad(p, tex =>
                    {
                        if (tileRoot == null || root == null || mat == null) { roadTexQueued = false; return; }
                        if (tex != null) RENMETO.Streaming.TextureLoadQueue.ApplyTextureToMaterial(mat, tex);
                    }); }
                }
                catch { }
            }
        }

        /// <summary>
        /// Converts one strip into a five-column ribbon in tileRoot's local frame. It returns null
        /// if any point cannot be placed, if the visible length is under about 2 scaled metres, or
        /// if the mesh is too large or fails MeshGuard.
        /// </summary>
        static Mesh BuildStripMesh(List<RoadPoint> points, Transform tileRoot, CelestialBody body,
            float width, double halfSize, float baseOffset = RoadLift)
        {
            if (tileRoot == null || body == null) return null;

            // Derive fresh world values from the lat/lon/height samples
            // immediately before meshing, since long chunked builds can span
            // changes to the body's world position.
            for (int i = 0; i < points.Count; i++)
                if (!RefreshPoint(body, points[i])) return null;

            var rib = new List<Vector3>[5];
            for (int i = 0; i < 5; i++) rib[i] = new List<Vector3>();
            float halfRoadWidth = width * 0.5f;
            for (int i = 0; i < points.Count; i++)
            {
                RoadPoint point = points[i];
                if (point == null || !MeshGuard.IsValidWorld(point.world)) return null;
                Vector3 p = ToTileLocal(tileRoot, point.world);

                // Use the path direction only for the lateral axis.
                Vector3 prev = i > 0 ? ToTileLocal(tileRoot, points[i - 1].world) : p;
                Vector3 next = i + 1 < points.Count ? ToTileLocal(tileRoot, points[i + 1].world) : p;
                // The central difference of the neighbours gives the tangent. At the strip ends it
                // becomes one-sided, because prev or next equals p.
                Vector3 xzDir = (next - prev);
                xzDir.y = 0f;
                // A point whose horizontal tangent is under 0.01 units (sqrMagnitude 1e-4) is
                // dropped from all five columns together, so the columns stay aligned. A strip
                // with no usable points yields empty columns and is rejected by the length check.
                if (xzDir.sqrMagnitude < 1e-4f) continue;
                xzDir.Normalize();
                // Rotating (x, z) to (−z, x) gives the horizontal perpendicular; its sign decides
                // which side the code treats as left.
                Vector3 lateral = new Vector3(-xzDir.z, 0f, xzDir.x);

                // baseOffset below RoadLift is raised to 0.5. For example, baseOffset 0.2 still
                // lifts 0.5, while 1.5 lifts 1.5.
                float totalLift = Mathf.Max(baseOffset, RoadLift);
                // Lift along the terrain's local surface normal, not always global up.
                Vector3 liftDir = Vector3.up;
                try
                {
                    Vector3d surfaceNormal = GetSurfaceNormal(body, point.lat, point.lon, point.world);
                    Vector3 normal = new Vector3((float)surfaceNormal.x, (float)surfaceNormal.y, (float)surfaceNormal.z);
                    // InverseTransformDirection ignores tile scale, matching ToTileLocal. A
                    // near-zero normal, or an exception, keeps the tile's up axis.
                    if (normal.sqrMagnitude > 1e-3f)
                        liftDir = tileRoot.InverseTransformDirection(normal).normalized;
                }
                catch { }
                p += liftDir * totalLift;

                Vector3 l = p - lateral * halfRoadWidth;          // left edge
                Vector3 ll = p - lateral * halfRoadWidth * 0.5f;  // left half
                Vector3 c = p;                                    // road centerline
                Vector3 rr = p + lateral * halfRoadWidth * 0.5f;  // right half
                Vector3 r = p + lateral * halfRoadWidth;          // right edge

                rib[0].Add(l); rib[1].Add(ll); rib[2].Add(c); rib[3].Add(rr); rib[4].Add(r);
            }

            // Reject very short roads (< ~2 m visible).
            float totalLen = 0f;
            for (int i = 0; i < rib[2].Count - 1; i++)
                totalLen += Vector3.Distance(rib[2][i], rib[2][i + 1]);
            // The length is summed along the lifted centerline. The 0.05-unit floor applies when
            // scaled 2 m is smaller than that.
            if (totalLen < Mathf.Max(0.05f, CoordinateConverter.ScaleMeters(2f))) return null;

            Mesh mesh = MakeRibbon5(rib[0], rib[1], rib[2], rib[3], rib[4]);
            Bounds bounds = mesh.bounds;
            // Allowed horizontal extent is the tile square's diagonal plus a margin of max(40,
            // 2×width). Example: halfSize 1000 and width 8 give 2000×1.414 + 40 ≈ 2868.4. A
            // vertical extent over 500 is also rejected.
            double validBounds = halfSize * 2.0 * Math.Sqrt(2.0) + Mathf.Max(40f, width * 2f);
            if (bounds.size.x > validBounds || bounds.size.z > validBounds ||
                bounds.size.y > 500f || !MeshGuard.IsValidMesh(mesh))
            {
                // The rejected mesh is destroyed here, so the caller only tracks meshes it keeps.
                UnityEngine.Object.Destroy(mesh);
                return null;
            }
            return mesh;
        }

        /// <summary>
        /// Walks the polyline segment by segment, clips each segment to the tile square and samples
        /// interpolated positions into strips. A strip ends when a segment misses the square, is
        /// longer than 10 km scaled, enters or leaves the square, or when a sample cannot be placed
        /// or jumps more than 250 m scaled. Only strips with at least two samples are kept.
        /// </summary>
        static IEnumerator SampleStrips(RoadData rd, CelestialBody body,
            Transform tileRoot, List<List<RoadPoint>> strips, BuildState state)
        {
            var current = new List<RoadPoint>();
            RoadPoint previous = null;
            // Last sample of the previous segment, set only when that segment ran unclipped to its
            // end point. The next segment can reuse it instead of sampling the same joint again.
            RoadPoint previousEndpoint = null;
            float maxSegment = CoordinateConverter.ScaleMeters(10000f);
            float maxGap = CoordinateConverter.ScaleMeters(250f);

            for (int i = 0; i < rd.points.Count - 1; i++)
            {
                while (!TrySpendBudget(state))
                {
                    if (tileRoot == null || body == null) yield break;
                    yield return null;
                }
                if (tileRoot == null || body == null) yield break;

                double[] a = rd.points[i], b = rd.points[i + 1];
                double start, end;
                if (!TryClipSegment(a, b, state.tileLat, state.tileLon, state.halfSize, out start, out end))
                {
                    previousEndpoint = null;
                    FinishStrip(strips, ref current, ref previous);
                    continue;
                }

                double arcLength = CoordinateConverter.HaversineDist(a[0], a[1], b[0], b[1]);
                if (double.IsNaN(arcLength) || double.IsInfinity(arcLength) || arcLength > maxSegment)
                {
                    previousEndpoint = null;
                    FinishStrip(strips, ref current, ref previous);
                    continue;
                }

                // A segment entering the tile starts a new strip; an unclipped
                // joint reuses the previous endpoint instead of duplicating it.
                if (start > 0d)
                    FinishStrip(strips, ref current, ref previous);

                while (!TrySpendBudget(state))
                {
                    if (tileRoot == null || body == null) yield break;
                    yield return null;
                }
                if (tileRoot == null || body == null) yield break;

                // Reuse needs exact coordinate equality, which holds because MakePoint returns
                // endpoints unchanged. The reused point is normally dropped in the loop below by
                // the under-0.05 gap test.
                RoadPoint first = start == 0d && previousEndpoint != null &&
                    previousEndpoint.lat == a[0] && previousEndpoint.lon == a[1]
                    ? previousEndpoint : MakePoint(body, a, b, start, state);
                while (!TrySpendBudget(state))
                {
                    if (tileRoot == null || body == null) yield break;
                    yield return null;
                }
                if (tileRoot == null || body == null) yield break;

                // A zero-length clip, entering and leaving at the same parameter, produces one
                // shared point.
                RoadPoint last = end == start ? first : MakePoint(body, a, b, end, state);
                // Only an unclipped end (end == 1) can seed the next segment.
                previousEndpoint = end == 1d ? last : null;
                if (!RefreshPoint(body, first) || !RefreshPoint(body, last))
                {
                    FinishStrip(strips, ref current, ref previous);
                    continue;
                }
                double clippedLength = (last.world - first.world).magnitude;
                if (double.IsNaN(clippedLength) || double.IsInfinity(clippedLength))
                {
                    FinishStrip(strips, ref current, ref previous);
                    continue;
                }
                // One sample per RoadSampleSpacing of straight-line world distance, clamped to
                // 1–64 steps. Example: 12.3 units gives 13 steps, which is 14 samples counting
                // both ends. 500 units gives 64 steps, about 7.8 units apart.
                int steps = Mathf.Clamp(Mathf.CeilToInt((float)clippedLength / RoadSampleSpacing), 1, 64);
                for (int step = 0; step <= steps; step++)
                {
                    while (!TrySpendBudget(state))
                    {
                        if (tileRoot == null || body == null) yield break;
                        yield return null;
                    }
                    if (tileRoot == null || body == null) yield break;

                    // The parameter runs only across the clipped range [start, end] of the
                    // original segment.
                    double t = start + (end - start) * step / steps;
                    RoadPoint rp = step == 0 ? first : step == steps ? last : MakePoint(body, a, b, t, state);
                    // A point that fails placement closes the current strip, and the next good
                    // sample starts a new one.
                    if (!RefreshPoint(body, rp)) { FinishStrip(strips, ref current, ref previous); continue; }
                    if (previous != null)
                    {
                        if (!RefreshPoint(body, previous)) FinishStrip(strips, ref current, ref previous);
                        else
                        {
                            double gap = (rp.world - previous.world).magnitude;
                            // Samples within 0.05 units of the previous one are dropped, which
                            // removes the repeated joint between segments.
                            if (gap < 0.05) continue;
                            // A jump larger than maxGap closes the strip, and rp then becomes the
                            // first point of the next one.
                            if (double.IsNaN(gap) || double.IsInfinity(gap) || gap > maxGap)
                                FinishStrip(strips, ref current, ref previous);
                        }
                    }
                    current.Add(rp);
                    previous = rp;
                    // At 1024 samples the strip is pushed, and a new one starts with the same last
                    // point so the meshes meet.
                    if (current.Count >= MaxRoadSamples)
                    {
                        RoadPoint tail = current[current.Count - 1];
                        strips.Add(current);
                        current = new List<RoadPoint> { tail };
                    }
                }
                // end < 1 means the segment leaves the square, so the strip is closed there.
                if (end < 1d) FinishStrip(strips, ref current, ref previous);
            }

            // Keeps the open strip at the end of the polyline only if it has at least two samples.
            if (current.Count >= 2)
                strips.Add(current);
        }

        /// <summary>
        /// Refines each strip in place. A pair at least 1 unit apart gets a midpoint (average
        /// latitude, shortest-arc longitude) if terrain there is more than 0.12 above the average
        /// of the pair's heights. Example: heights 100 and 102 with a midpoint height of 101.3
        /// exceed 101.12, so it is inserted; 101.1 would not be.
        /// </summary>
        static IEnumerator SubdivideCrests(List<List<RoadPoint>> strips, CelestialBody body,
            Transform tileRoot, BuildState state)
        {
            // Up to three passes insert midpoints where the terrain rises
            // above the straight line between neighbouring samples.
            foreach (List<RoadPoint> strip in strips)
            {
                while (!TrySpendBudget(state))
                {
                    if (tileRoot == null || body == null) yield break;
                    yield return null;
                }
                if (tileRoot == null || body == null) yield break;

                if (strip == null || strip.Count < 2) continue;

                for (int pass = 0; pass < 3; pass++)
                {
                    while (!TrySpendBudget(state))
                    {
                        if (tileRoot == null || body == null) yield break;
                        yield return null;
                    }
                    if (tileRoot == null || body == null) yield break;

                    List<RoadPoint> refined = new List<RoadPoint>(strip.Count + 8);
                    bool added = false;
                    for (int i = 0; i < strip.Count - 1; i++)
                    {
                        while (!TrySpendBudget(state))
                        {
                            if (tileRoot == null || body == null) yield break;
                            yield return null;
                        }
                        if (tileRoot == null || body == null) yield break;

                        RoadPoint a = strip[i], b = strip[i + 1];

                        refined.Add(a);
                        double meters;
                        // If either point of the pair cannot be placed, only a is kept and no
                        // midpoint is tried.
                        if (!RefreshPoint(body, a) || !RefreshPoint(body, b)) continue;
                        meters = (a.world - b.world).magnitude;
                        if (double.IsNaN(meters) || double.IsInfinity(meters) || meters < 1.0 ||
                            strip.Count + refined.Count > 2048) continue;
                        RoadPoint mid = MakePoint(body, (a.lat + b.lat) * 0.5, LerpLongitude(a.lon, b.lon, 0.5), state);
                        if (mid != null && mid.height > (a.height + b.height) * 0.5 + 0.12)
                        {
                            refined.Add(mid);
                            added = true;
                        }
                    }
                    refined.Add(strip[strip.Count - 1]);
                    // The contents are replaced, not the list itself, so the list object held in
                    // strips shows the refinement.
                    if (refined.Count > strip.Count) { strip.Clear(); strip.AddRange(refined); }
                    // Passes stop early once one inserts nothing. Midpoints added in one pass can
                    // get their own midpoints in the next.
                    if (!added) break;
                }
            }
        }

        /// <summary>
        /// Closes the current strip, keeping it only with at least two samples. It also clears
        /// previous, so the next sample starts a strip without a gap test.
        /// </summary>
        static void FinishStrip(List<List<RoadPoint>> strips, ref List<RoadPoint> current, ref RoadPoint previous)
        {
            if (current.Count >= 2) strips.Add(current);
            current = new List<RoadPoint>();
            previous = null;
        }

        // Keep endpoint coordinates exact so shared joints produce identical samples.
        static RoadPoint MakePoint(CelestialBody body, double[] a, double[] b, double t, BuildState state)
        {
            if (t == 0d) return MakePoint(body, a[0], a[1], state);
            if (t == 1d) return MakePoint(body, b[0], b[1], state);
            // Latitude is interpolated linearly, and longitude goes the short way across the ±180
            // seam.
            return MakePoint(body, a[0] + (b[0] - a[0]) * t, LerpLongitude(a[1], b[1], t), state);
        }

        /// <summary>
        /// Returns null for non-finite coordinates, latitude outside ±90, a non-finite height, a
        /// failed world placement or any exception.
        /// </summary>
        static RoadPoint MakePoint(CelestialBody body, double lat, double lon, BuildState state)
        {
            if (body == null || double.IsNaN(lat) || double.IsInfinity(lat) ||
                double.IsNaN(lon) || double.IsInfinity(lon) || lat < -90.0 || lat > 90.0)
                return null;

            try
            {
                RoadPoint point = new RoadPoint { lat = lat, lon = lon };
                var key = new KeyValuePair<double, double>(lat, lon);
                // On a miss, TryGetValue writes 0 into height before the terrain sample replaces
                // it.
                if (!state.heights.TryGetValue(key, out point.height))
                {
                    long sampleStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    try { point.height = CoordinateConverter.GetTerrainHeight(body, lat, lon); }
                    finally
                    {
                        // Sample time is measured even when the sample throws. The first sample
                        // slower than 100 ms in a build logs one warning.
                        double sampleSeconds = (System.Diagnostics.Stopwatch.GetTimestamp() - sampleStart) /
                            (double)System.Diagnostics.Stopwatch.Frequency;
                        if (sampleSeconds > 0.1 && !state.slowSampleWarned)
                        {
                            state.slowSampleWarned = true;
                            Debug.LogWarning("[RENMETO] road " + state.road.id + " slow terrain sample " +
                                (sampleSeconds * 1000.0).ToString("F0") + "ms at " + lat + "," + lon);
                        }
                    }
                    // Non-finite heights are not cached, so RefreshPoint rejects the point and a
                    // later request samples again.
                    if (IsFinite(point.height))
                    {
                        // The cache is cleared entirely rather than trimmed, which keeps it under
                        // 4096 entries per build.
                        if (state.heights.Count >= 4096) state.heights.Clear();
                        state.heights[key] = point.height;
                    }
                }
                return RefreshPoint(body, point) ? point : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Recomputes world from the stored lat, lon and height using the body's current position.
        /// It returns false for a null point, a non-finite height, an exception, or a position that
        /// MeshGuard rejects.
        /// </summary>
        static bool RefreshPoint(CelestialBody body, RoadPoint point)
        {
            if (body == null || point == null || double.IsNaN(point.height) || double.IsInfinity(point.height)) return false;
            try { point.world = body.GetWorldSurfacePosition(point.lat, point.lon, point.height); return MeshGuard.IsValidWorld(point.world); }
            catch { return false; }
        }

        /// <summary>
        /// Clips segment a→b (each [lat, lon] in degrees) to a square of ±halfSize metres around
        /// the tile centre in a flat equirectangular plane. start and end are returned as fractions
        /// along the segment. It returns false for invalid input or when the segment misses the
        /// square.
        /// </summary>
        public static bool TryClipSegment(double[] a, double[] b, double tileLat, double tileLon,
            double halfSize, out double start, out double end)
        {
            start = 0d; end = 0d;
            if (a == null || b == null || a.Length < 2 || b.Length < 2 ||
                !IsFinite(a[0]) || !IsFinite(a[1]) || !IsFinite(b[0]) || !IsFinite(b[1]) ||
                a[0] < -90d || a[0] > 90d || b[0] < -90d || b[0] > 90d ||
                !IsFinite(tileLat) || tileLat < -90d || tileLat > 90d ||
                !IsFinite(tileLon) || !IsFinite(halfSize) || halfSize <= 0d) return false;

            // The tile square is centered at the tile position. Use one
            // equirectangular metre space for intersection.
            double aLon = NormalizeLongitude(a[1]);
            double deltaLon = NormalizeLongitude(NormalizeLongitude(b[1]) - aLon);
            double relative = NormalizeLongitude(aLon - NormalizeLongitude(tileLon));
            double center = relative + deltaLon * 0.5;
            // Clipping must use the same continuous longitude as interpolation.
            // The wrapped representation can jump by 360 degrees at the seam.
            double clipLon = relative + (NormalizeLongitude(center) - center);

            // Longitude metres for both ends use the tile's latitude.
            double lonScale = CoordinateConverter.LongitudeMetersPerDegree(tileLat);
            double latScale = CoordinateConverter.LatitudeMetersPerDegree;
            double ax = clipLon * lonScale;
            double bx = (clipLon + deltaLon) * lonScale;
            double az = (a[0] - tileLat) * latScale;
            double bz = (b[0] - tileLat) * latScale;
            if (!IsFinite(ax) || !IsFinite(bx) || !IsFinite(az) || !IsFinite(bz)) return false;
            return ClipSegment(ax, az, bx, bz, halfSize, out start, out end);
        }

        static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Liang–Barsky clipping against |x| ≤ extent and |z| ≤ extent; each of the four edges
        /// narrows [t0, t1] from [0, 1]. Example: ax −1500, bx 500, extent 1000, z fixed at 0. The
        /// left edge gives t0 = −500/−2000 = 0.25, and the right edge's 2500/2000 = 1.25 leaves t1
        /// at 1, so the result is [0.25, 1].
        /// </summary>
        static bool ClipSegment(double ax, double az, double bx, double bz, double extent,
            out double start, out double end)
        {
            double t0 = 0d, t1 = 1d;
            double dx = bx - ax, dz = bz - az;
            if (!Clip(-dx, ax + extent, ref t0, ref t1) || !Clip(dx, extent - ax, ref t0, ref t1) ||
                !Clip(-dz, az + extent, ref t0, ref t1) || !Clip(dz, extent - az, ref t0, ref t1))
            { start = 0d; end = 0d; return false; }
            start = t0; end = t1;
            return t1 >= t0;
        }

        /// <summary>
        /// p is the movement toward an edge and q the room left before it. A near-zero p means the
        /// segment is parallel to that edge and is kept only if inside (q ≥ 0). Negative p enters
        /// and raises t0; positive p leaves and lowers t1. The clip fails when t0 would pass t1.
        /// </summary>
        static bool Clip(double p, double q, ref double t0, ref double t1)
        {
            if (Math.Abs(p) < 1e-6) return q >= 0d;
            double r = q / p;
            if (p < 0d)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        /// <summary>
        /// Exact endpoints at t 0 and 1; otherwise it interpolates along the shorter arc. For
        /// example, 170° to −170° at t 0.5 gives 180°.
        /// </summary>
        static double LerpLongitude(double a, double b, double t)
        {
            if (t == 0d) return a;
            if (t == 1d) return b;
            a = NormalizeLongitude(a);
            double delta = NormalizeLongitude(NormalizeLongitude(b) - a);
            return NormalizeLongitude(a + delta * t);
        }

        /// <summary>
        /// Maps to [−180, 180], with both ends kept as is. C# % keeps the sign, so −350 stays −350
        /// and then becomes 10, while 540 becomes 180.
        /// </summary>
        static double NormalizeLongitude(double value)
        {
            value %= 360.0;
            if (value > 180.0) value -= 360.0;
            if (value < -180.0) value += 360.0;
            return value;
        }

        // Project onto the tile's unit axes so tile scale does not affect placement.
        static Vector3 ToTileLocal(Transform tileRoot, Vector3d world)
        {
            // The subtraction is done in double, so large world coordinates lose precision only
            // after the offset is small enough for float.
            Vector3d tileWorld = new Vector3d(tileRoot.position.x, tileRoot.position.y, tileRoot.position.z);
            Vector3d rel = world - tileWorld;
            Vector3 xr = tileRoot.right, yr = tileRoot.up, zr = tileRoot.forward;
            Vector3d rRight = new Vector3d(xr.x, xr.y, xr.z);
            Vector3d rUp = new Vector3d(yr.x, yr.y, yr.z);
            Vector3d rFwd = new Vector3d(zr.x, zr.y, zr.z);
            return new Vector3(
                (float)Vector3d.Dot(rel, rRight),
                (float)Vector3d.Dot(rel, rUp),
                (float)Vector3d.Dot(rel, rFwd));
        }

        /// <summary>
        /// Falls back to the radial direction from the body centre to the point when the normal
        /// query throws or returns a near-zero vector.
        /// </summary>
        static Vector3d GetSurfaceNormal(CelestialBody body, double lat, double lon, Vector3d fallbackWorld)
        {
            try
            {
                Vector3d n = body.GetRelSurfaceNVector(lat, lon).normalized;
                if (n.sqrMagnitude > 1e-3) return n;
            }
            catch { }
            return (fallbackWorld - body.position).normalized;
        }

        /// <summary>5-vertex cross-section: left edge, left half, centre, right half, right edge.</summary>
        static Mesh MakeRibbon5(List<Vector3> c0, List<Vector3> c1, List<Vector3> c2,
                                List<Vector3> c3, List<Vector3> c4)
        {
            var cols = new List<Vector3>[] { c0, c1, c2, c3, c4 };
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // UV.x is centerline distance divided by 6, so the texture repeats every 6 units of
            // road. UV.y steps 0, 0.25, 0.5, 0.75 and 1 across the five columns.
            float accDist = 0f;
            for (int i = 0; i < c0.Count; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    verts.Add(cols[j][i]);
                    // UV.x = arc length, UV.y = lateral position [0..1]
                    uvs.Add(new Vector2(accDist / 6f, j * 0.25f));
                }
                if (i < c0.Count - 1)
                    accDist += Vector3.Distance(c2[i], c2[i + 1]);
            }

            for (int i = 0; i < c0.Count - 1; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Vertex i×5+j is column j of sample i. Each of the four bands between
                    // adjacent columns becomes two triangles, so N samples give 5N vertices and
                    // 8(N−1) triangles; for example, 3 samples give 15 vertices and 16 triangles.
                    int a = i * 5 + j, b = i * 5 + j + 1;
                    int c = (i + 1) * 5 + j, d = (i + 1) * 5 + j + 1;
                    tris.Add(a); tris.Add(d); tris.Add(c);
                    tris.Add(a); tris.Add(b); tris.Add(d);
                }
            }

            Mesh m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Holds the found path per highway type, null results included, so the folder is searched
        /// once per type until Cleanup.
        /// </summary>
        static Dictionary<string, string> roadTexCache = new Dictionary<string, string>();
        static string CachedRoadPath(string hw)
        {
            // A null highway type is stored under "x".
            string p; if (roadTexCache.TryGetValue(hw ?? "x", out p)) return p;
            p = FindRoadTex(hw);
            roadTexCache[hw ?? "x"] = p;
            return p;
        }

        /// <summary>Return a local texture file for this road type, or null if none available.</summary>
        static string FindRoadTex(string hw)
        {
            // Any I/O exception gives null, leaving roads on the procedural texture.
            try
            {
                string root = KSPUtil.ApplicationRootPath;
                if (string.IsNullOrEmpty(root)) return null;
                string texDir = System.IO.Path.Combine(root, "GameData/RENMETO/PluginData/Textures");
                if (!System.IO.Directory.Exists(texDir)) return null;
                // The search tries each name with every extension before moving on. For type
                // primary: road_primary.png, .jpg, .dds, then road.*, then asphalt.*; the first
                // existing file wins.
                string[] exts = { ".png", ".jpg", ".dds" };
                string[] names = { "road_" + hw, "road", "asphalt" };
                foreach (string n in names)
                    foreach (string ext in exts)
                    {
                        string p = System.IO.Path.Combine(texDir, n + ext);
                        if (System.IO.File.Exists(p)) return p;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Destroys the static materials and procedural texture and resets the load flag and path
        /// cache, so the next build creates them again. Road GameObjects and meshes already built
        /// are not touched.
        /// </summary>
        public static void Cleanup()
        {
            if (sharedRoadMat != null) { try { UnityEngine.Object.Destroy(sharedRoadMat); } catch {} sharedRoadMat = null; }
            if (sharedFlatRoadMat != null) { try { UnityEngine.Object.Destroy(sharedFlatRoadMat); } catch {} sharedFlatRoadMat = null; }
            if (roadTex != null) { try { UnityEngine.Object.Destroy(roadTex); } catch {} roadTex = null; }
            roadTexQueued = false;
            roadTexCache.Clear();
        }
    }
}
