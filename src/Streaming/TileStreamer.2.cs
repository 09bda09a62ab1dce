using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using RENMETO.Core;
using RENMETO.Data;
using RENMETO.Generation;
using LandmarkDef = RENMETO.Generation.LandmarkBuilder.LandmarkDef;

namespace RENMETO.Streaming {
public class TileStreamer : MonoBehaviour {

    private Dictionary<string, TileInfo> tiles = new Dictionary<string, TileInfo>();
    class TileInfo {
        public string id;
        public double lat, lon, halfSize;
        public GameObject root;
        public bool loading;
        public float loadedTime;
        public ParsedTile data;
        public Bounds bounds;
        public Vector3d centerWorld;
        public float nextTry;                 // earliest time a failed load may retry (so errors don't spinloop)
        public bool reloadRequested;          // set by a manual reload until the tile is rebuilt
        public string pendingCacheJson;       // raw Overpass payload to persist on a background thread (keeps I/O off the build spike)
        // Set while a LOD rebuild of this tile is in progress.
        public bool rebuilding;
        // [RENMETO-2026-02-26] which LOD (0 near/1 mid/2 far) this tile was built at. -1 =
        // not built yet. Drives tier-change rebuild.
        public int lodTier = -1;
        // [RENMETO-2026-09-09] OSM way ids this tile's buildings claimed at build time
        // (process-global claim in TileStreamer.ClaimBuildingId). Released on destroy
        // so a reloaded/rebuilt tile's reused ids are not swallowed as duplicates.
        public List<long> liveIds = new List<long>();
    }

    private double centerLat, centerLon;
    private bool hasCenter;
    private float tileHalf = 1000f;
    private int lastTileCount = -1;
    private bool anchorsDirty = true;
    private float lastAnchorUpdate = -999f;
    private int aeroFxIgnoreLayer = -1;
    // One combined mesh batch of a single material.
    class MeshBatch {
        public Material material;
        public List<CombineInstance> items = new List<CombineInstance>();
        public int vertices;
        public bool castShadows = true;
        public bool receiveShadows = true;
    }
    // The nearest tiles start at once; the rest wait in a prefetch buffer and
    // enter in batches of five as the running loads drain.
    private const int ImmediateTileCount = 25;
    private const int PrefetchBatchSize = 5;
    private Queue<TileInfo> pendingTiles = new Queue<TileInfo>();
    // Tiles waiting beyond the immediate batch.
    private Queue<TileInfo> prefetchTiles = new Queue<TileInfo>();
    private HashSet<string> queuedTiles = new HashSet<string>();
    private float lastQueueLog = -999f;
    private Material farMat, midMat, roadMat;
    private bool streamingEnabled = true;
    // [RENMETO-2026-06-27] KSC runway position, read from the game's SpaceCenter
    // facility, so generated pavement and buildings on the real runway can be
    // suppressed.
    private static Vector3d runwayWorld;
    private static double runwayLat, runwayLon;
    private static bool runwayWorldReady = false;

    /// Look up the KSC runway world position once (cached). Returns true when a
    /// valid runway world position is available; false leaves fallbacks to use.
    public static bool PrimeRunwayBounds() {
        if (runwayWorldReady) return true;
        try {
            object setup = PSystemSetup.Instance;
            var getCenter = setup.GetType().GetMethod("GetSpaceCenterFacility", new Type[] { typeof(string) });
            if (getCenter == null) return false;
            object center = getCenter.Invoke(setup, new object[] { "Runway" });
            if (center == null) return false;
            var getSpawn = center.GetType().GetMethod("GetSpawnPoint", new Type[] { typeof(string) });
            if (getSpawn == null) return false;
            object spawn = getSpawn.Invoke(center, new object[] { "Runway" });
            if (spawn == null) return false;
            var getTransform = spawn.GetType().GetMethod("GetSpawnPointTransform");
            Transform t = getTransform == null ? null : getTransform.Invoke(spawn, null) as Transform;
            if (t == null) return false;
            runwayWorld = t.position;
            var body = FlightGlobals.GetHomeBody();
            if (body != null) {
                runwayLat = body.GetLatitude(runwayWorld, false);
                runwayLon = body.GetLongitude(runwayWorld, false);
            }
            runwayWorldReady = true;
            return true;
        } catch {
            return false;
        }
    }
    // A building way id is built by at most one tile at a time.
    static HashSet<long> liveBuildingIds = new HashSet<long>();
    static bool ClaimBuildingId(TileInfo owner, long id) {
        if (liveBuildingIds.Contains(id)) return false;
        liveBuildingIds.Add(id);
        if (owner != null) owner.liveIds.Add(id);
        return true;
    }
    static void ReleaseTileIds(TileInfo ti) {
        if (ti == null || ti.liveIds == null) return;
        foreach (long id in ti.liveIds) liveBuildingIds.Remove(id);
        ti.liveIds.Clear();
    }
    // Previous center and time, for the movement lookahead.
    private double lastLeadLat, lastLeadLon;
    private float lastLeadTime = -999f;
    // [RENMETO-2026-09-28] Time of the last recompute accepted by SetCenter.
    private float lastStreamingCall = -999f;

    private double lastCenterLat, lastCenterLon;  // previous streamer center for 300 m throttle
    private const int MaxBuildingsPerTile = 2200;
    private const int DetailedBuildingsPerTile = 400;
    private const int MaxRoadsPerTile = 900;
    private const int MaxParkingLotsPerTile = 250;

    // LOD tiers by distance to the streamer center: 0 near, 1 mid, 2 far.
    private const int LODNear = 0, LODMid = 1, LODFar = 2;
    private float lastLodUpdate;
    // LOD rebuild pipeline (staggered to avoid single-frame traffic spikes)
    private Queue<TileInfo> lodRebuildQueue = new Queue<TileInfo>();
    private HashSet<string> lodQueuedIds = new HashSet<string>();
    private Coroutine lodRebuildRoutine;
    private float lastLodRebuildStart = -999f;
    private const float LodRebuildInterval = 0.18f;   // min seconds between per-tile rebuilds
    private const float LodHysteresis = 0.08f;        // 8% inward before upgrading LOD
    // [RENMETO-2026-08-31] React to LOD setting changes instantly instead of waiting
    // for the 0.6 s polling gap.
    private bool prevLodEnabled = true;
    private float prevLodStartDistance = 2500f;
    private bool lodEnabledDirty;
    private Coroutine pendingRoutine;

    // Number of tile loads in flight.
    private int activeTileLoads;

    void Awake() {
        farMat = new Material(Shader.Find("Standard"));
        farMat.color = new Color(0.8f, 0.78f, 0.74f);
        if (farMat.HasProperty("_Glossiness")) farMat.SetFloat("_Glossiness", 0.15f);
        midMat = new Material(Shader.Find("Standard"));
        midMat.color = Color.white;
        roadMat = new Material(Shader.Find("Standard"));
        roadMat.color = new Color(0.2f, 0.2f, 0.21f);
        if (roadMat.HasProperty("_Glossiness")) roadMat.SetFloat("_Glossiness", 0.05f);
        // Generated scenery is put on the aero-FX ignore layer.
        aeroFxIgnoreLayer = LayerMask.NameToLayer("AeroFXIgnore");
        // Shared PBR-textured materials for the close-up building facades.
        SharedMats.Init(farMat, midMat);
        // [RENMETO-2026-02-21] Ensure TextureLoadQueue exists for throttled facade texture fetch
        if (GetComponent<TextureLoadQueue>() == null) gameObject.AddComponent<TextureLoadQueue>();
        // Observe floating-origin shifts so tile anchors follow the sim anchor while refreshes stay slow.
        try { GameEvents.onFloatingOriginShift.Add(OnFloatingOriginShift); } catch { }
    }

    public void SetCenter(double lat, double lon) {
        if (!streamingEnabled) return;
        // [RENMETO-2026-09-28] Throttle: skip the recompute while the center has moved
        // less than 300 m and less than 5 s have passed since the last one.
        if (hasCenter) {
            // Both conditions must hold to skip: a jump of 300 m or more, or 5 s passing, always
            // recomputes.
            if (RENMETO.Core.CoordinateConverter.HaversineDist(lastCenterLat, lastCenterLon, lat, lon) < 300.0
                && Time.realtimeSinceStartup - lastStreamingCall < 5f) return;
        }
        lastCenterLat = lat;
        lastCenterLon = lon;
        lastStreamingCall = Time.realtimeSinceStartup;
        centerLat = lat; centerLon = lon; hasCenter = true;
        UpdateStreaming();
    }

    public void SetEnabled(bool enabled) {
        if (streamingEnabled == enabled) return;
        streamingEnabled = enabled;
        if (enabled) {
            if (hasCenter) UpdateStreaming();
            return;
        }
        OverpassClient.CancelRequests();
        if (pendingRoutine != null) StopCoroutine(pendingRoutine);
        if (lodRebuildRoutine != null) StopCoroutine(lodRebuildRoutine);
        pendingRoutine = null;
        lodRebuildRoutine = null;
        pendingTiles.Clear();
        prefetchTiles.Clear();
        queuedTiles.Clear();
        lodRebuildQueue.Clear();
        lodQueuedIds.Clear();
        // The counter is reset because the stopped coroutines will never decrement it.
        activeTileLoads = 0;
        // The key list is copied because UnloadTile removes entries from tiles during the loop.
        foreach (string id in new List<string>(tiles.Keys)) UnloadTile(id);
        tiles.Clear();
        hasCenter = false;
    }

    void Update() {
        if (!hasCenter || !streamingEnabled) return;
        if (anchorsDirty || Time.realtimeSinceStartup - lastAnchorUpdate > 0.75f) {
            RefreshTileAnchors();
            anchorsDirty = false;
            lastAnchorUpdate = Time.realtimeSinceStartup;
        }
        // A change in the tile-count setting changes the grid, so the ring is recomputed at once.
        int tc = GetTileCount();
        if (lastTileCount < 0 || tc != lastTileCount) {
            lastTileCount = tc;
            UpdateStreaming();
        }
        // [RENMETO-2026-08-31] If LOD was toggled or its start distance changed, re-evaluate
        // immediately instead of waiting for the 0.6 s polling gap, and persist the settings.
        {
            bool lodNow = RENMETO.Core.DifficultySettings.LODEnabled;
            float lodDistNow = RENMETO.Core.DifficultySettings.LODStartDistance;
            // The 0.5 threshold ignores float noise in the start distance.
            if (lodNow != prevLodEnabled || System.Math.Abs(lodDistNow - prevLodStartDistance) > 0.5f) {
                bool wasOn = prevLodEnabled;
                prevLodEnabled = lodNow;
                prevLodStartDistance = lodDistNow;
                lodEnabledDirty = true;
                // lastLodUpdate is set to 0 so the 0.6 s gate below passes this frame.
                lastLodUpdate = 0f;
                try {
                    if (HighLogic.CurrentGame != null) {
                        DifficultySettings ds = HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>();
                        if (ds != null) RENMETO.Core.DifficultySettingsFile.Save(ds.tileCount, ds.lodEnabled, ds.lodStartDistance, ds.maxConcurrentLoads);
                    }
                } catch { }
                // Disabling LOD returns every tile to the near tier: drop the backlog
                // first, then queue those tiles nearest first.
                if (!lodNow && wasOn) {
                    lodRebuildQueue.Clear();
                    lodQueuedIds.Clear();
                    List<TileInfo> allTiles = new List<TileInfo>();
                    foreach (KeyValuePair<string, TileInfo> kv in tiles) {
                        TileInfo t = kv.Value;
                        if (t.root == null || t.loading || t.rebuilding || t.data == null) continue;
                        if (t.lodTier == LODNear) continue;
                        allTiles.Add(t);
                    }
                    allTiles.Sort((a, b) => {
                        double da = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, a.lat, a.lon);
                        double db = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, b.lat, b.lon);
                        return da.CompareTo(db);
                    });
                    foreach (var t in allTiles) { lodRebuildQueue.Enqueue(t); lodQueuedIds.Add(t.id); }
                    if (lodRebuildRoutine == null && lodRebuildQueue.Count > 0)
                        lodRebuildRoutine = StartCoroutine(ProcessLodRebuildQueue());
                }
            }
        }
        if (Time.realtimeSinceStartup - lastLodUpdate > 0.6f || lodEnabledDirty) {
            lastLodUpdate = Time.realtimeSinceStartup;
            lodEnabledDirty = false;
            UpdateLod();
        }
        // Streaming refresh and unloading run only every 30th frame.
        if (Time.frameCount % 30 != 0) return;
        if (pendingRoutine == null) UpdateStreaming();
        // Unloading starts at 1.25 times the load distance plus one cell, well past the load edge,
        // so tiles near the border do not load and unload in turn. Example: grid 3 with 2000 m
        // cells loads to 8000 m and unloads beyond 12000 m.
        double unloadDist = GetLoadDistance() * 1.25 + tileHalf * 2f;
        List<KeyValuePair<string, double>> dead = new List<KeyValuePair<string, double>>();
        foreach (var kv in tiles) {
            if (kv.Value.root == null || kv.Value.loading) continue;
            double dist = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, kv.Value.lat, kv.Value.lon);
            if (dist > unloadDist) dead.Add(new KeyValuePair<string, double>(kv.Key, dist));
        }
        // The farthest tiles unload first, and at most 8 per pass, or 12 when more tiles exist
        // than a ring two cells wider would hold, to spread the Destroy cost.
        dead.Sort((x, y) => y.Value.CompareTo(x.Value));
        int grid = GetTileGrid();
        // Example: grid 3 gives (6+3)^2 = 81.
        int applicableTiles = (grid * 2 + 3) * (grid * 2 + 3);
        int maxUnloads = (tiles.Count > applicableTiles) ? 12 : 8;
        int unloaded = 0;
        foreach (var kv in dead) {
            if (unloaded++ >= maxUnloads) break;
            UnloadTile(kv.Key);
        }
    }
    void OnFloatingOriginShift(Vector3d offset, Vector3d velocity) {
        anchorsDirty = true;
        try { RENMETO.Core.CoordinateConverter.ClearTerrainCache(); } catch { }
    }

    void RefreshTileAnchors() {
        CelestialBody body = null;
        try { body = FlightGlobals.GetHomeBody(); } catch { }
        if (body == null) return;
        foreach (KeyValuePair<string, TileInfo> kv in tiles) {
            TileInfo ti = kv.Value;
            if (ti.root == null) continue;
            try {
                Vector3d centerWorld = body.GetWorldSurfacePosition(ti.lat, ti.lon, 0.0);
                ti.centerWorld = centerWorld;
                ti.root.transform.position = centerWorld.ToVector3();
                Vector3d up = (centerWorld - body.position).normalized;
                ti.root.transform.rotation = Quaternion.FromToRotation(Vector3.up, up.ToVector3());
                ti.bounds.center = ti.root.transform.position;
            } catch { }
        }
    }

    Vector3 GetCamPos() {
        try {
            if (FlightGlobals.ActiveVessel != null) return FlightGlobals.ActiveVessel.GetWorldPos3D().ToVector3();
            if (Camera.main != null) return Camera.main.transform.position;
        } catch { }
        return Vector3.zero;
    }
    private int GetTileCount() {
        int raw = RENMETO.Core.DifficultySettings.TileCount;
        // Example: TileCount 9 at WorldScale 1 stays 9; the result is clamped to 1..35.
        int scaled = Mathf.RoundToInt(raw * (float)RENMETO.Core.CoordinateConverter.WorldScale);
        return Mathf.Clamp(scaled, 1, 35);
    }

    private float GetLoadDistance() {
        float cellSize = tileHalf * 2f;
        // Example: TileCount 7 gives grid 3, so loading reaches (3+1)*2000 = 8000 m.
        return (GetTileGrid() + 1) * cellSize;
    }

    private int GetTileGrid() {
        // Grid is the ring radius in cells, so the grid is (2*grid+1) tiles across. Example:
        // TileCount 35 gives grid 17, a 35x35 grid.
        return Mathf.Clamp((GetTileCount() - 1) / 2, 0, 17);
    }
    private int GetMaxPerTile(int lodTier) {
        if (lodTier == LODFar) return 350;
        if (lodTier == LODMid) return MaxRoadsPerTile;
        return MaxBuildingsPerTile;
    }

    void UpdateLod() {
        // Gather tiles that need a LOD rebuild, then enqueue the 5 closest for
        // staggered processing. Avoids the giant per-frame spike when the user
        // crosses a LOD boundary.
        List<TileInfo> needRebuild = new List<TileInfo>();
        foreach (KeyValuePair<string, TileInfo> kv in tiles) {
            TileInfo ti = kv.Value;
            if (ti.root == null || ti.loading || ti.rebuilding || ti.data == null) continue;
            // Tiles already queued are skipped, so the same tile is not added again every 0.6 s.
            if (lodQueuedIds.Contains(ti.id)) continue;  // already queued; avoid re-LOD every 0.6 s
            int desired = GetLodTierWithHysteresis(ti);
            if (desired != ti.lodTier) needRebuild.Add(ti);
        }
        if (needRebuild.Count == 0) return;
        // Sort by distance ascending so nearest tiles rebuild first (player's area).
        needRebuild.Sort((a, b) => {
            double da = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, a.lat, a.lon);
            double db = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, b.lat, b.lon);
            return da.CompareTo(db);
        });
        // At most five tiles are queued per pass; the rest are picked up on later passes.
        int enqueueCount = Math.Min(needRebuild.Count, 5);
        for (int i = 0; i < enqueueCount; i++) {
            lodRebuildQueue.Enqueue(needRebuild[i]);
            lodQueuedIds.Add(needRebuild[i].id);
        }
        if (lodRebuildRoutine == null)
            lodRebuildRoutine = StartCoroutine(ProcessLodRebuildQueue());
    }

    private int GetLodTier(TileInfo ti) {
        if (!RENMETO.Core.DifficultySettings.LODEnabled) return LODNear;
        // HaversineDist is in metres elsewhere in this file, so LODStartDistance is compared in
        // the same unit despite the variable name.
        double distKm = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
        float near = RENMETO.Core.DifficultySettings.LODStartDistance;
        // Example: a start distance of 2500 gives mid up to 6250, far beyond that.
        float mid = near * 2.5f;
        if (distKm < near) return LODNear;
        if (distKm < mid) return LODMid;
        return LODFar;
    }

    private int GetLodTierWithHysteresis(TileInfo ti) {
        if (!RENMETO.Core.DifficultySettings.LODEnabled) return LODNear;
        double distKm = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
        float near = RENMETO.Core.DifficultySettings.LODStartDistance;
        float mid = near * 2.5f;
        // A tile leaves its tier only 8% past the border: going outward the border is pushed out,
        // going inward it is pulled in. Example: with near 2500, a near tile stays near to 2700
        // and a mid tile becomes near only below 2300.
        if (ti.lodTier == LODNear) {
            if (distKm < near * (1.0f + LodHysteresis)) return LODNear;
            if (distKm < mid * (1.0f + LodHysteresis)) return LODMid;
            return LODFar;
        } else if (ti.lodTier == LODMid) {
            if (distKm < near * (1.0f - LodHysteresis)) return LODNear;
            if (distKm < mid * (1.0f + LodHysteresis)) return LODMid;
            return LODFar;
        } else if (ti.lodTier == LODFar) {
            if (distKm < near * (1.0f - LodHysteresis)) return LODNear;
            if (distKm < mid * (1.0f - LodHysteresis)) return LODMid;
            return LODFar;
        }
        // lodTier -1 (never built) uses the plain thresholds.
        return GetLodTier(ti);
    }

    IEnumerator ProcessLodRebuildQueue() {
        while (lodRebuildQueue.Count > 0) {
            float elapsed = Time.realtimeSinceStartup - lastLodRebuildStart;
            // Rebuilds start at least 0.18 s apart, so a LOD boundary crossing is spread over
            // several frames.
            if (elapsed < LodRebuildInterval) yield return new WaitForSeconds(LodRebuildInterval - elapsed);
            TileInfo ti = lodRebuildQueue.Dequeue();
            // The id is removed before the checks so a skipped tile can be queued again later.
            lodQueuedIds.Remove(ti.id);
            if (ti == null || ti.loading || ti.rebuilding || ti.data == null || ti.root == null) continue;
            int desired = GetLodTierWithHysteresis(ti);
            // The desired tier is checked again because the player may have moved back while the
            // tile waited.
            if (desired == ti.lodTier) continue;
            lastLodRebuildStart = Time.realtimeSinceStartup;
            yield return StartCoroutine(RebuildTileForLod(ti, desired));
            yield return null; // ensure at least one frame between tiles
        }
        lodRebuildRoutine = null;
    }

    IEnumerator RebuildTileForLod(TileInfo ti, int desired) {
        if (ti == null || ti.rebuilding || ti.loading || ti.data == null) yield break;
        ti.rebuilding = true;
        GameObject oldRoot = ti.root;
        bool oldRootWasActive = oldRoot != null && oldRoot.activeSelf;
        int oldTier = ti.lodTier;
        // The claimed ids are copied before release so they can be claimed again if the rebuild
        // fails.
        List<long> stashedIds = new List<long>(ti.liveIds);
        // Stage teardown BEFORE replacement so old and new tile never coexist.
        ReleaseTileIds(ti);
        if (oldRoot != null) oldRoot.SetActive(false);
        ti.root = null;
        ti.lodTier = desired;
        yield return StartCoroutine(BuildTileMesh(ti));
        bool built = ti.root != null;
        // A null root after BuildTileMesh means the new tier produced nothing, so the old tier,
        // root and active state are restored.
        if (!built) {
            ti.lodTier = oldTier;
            ti.root = oldRoot;
            if (oldRoot != null) oldRoot.SetActive(oldRootWasActive);
            // The failed rebuild gives back the stashed ids so the restored root still owns its
            // buildings and other tiles cannot claim them.
            foreach (long sid in stashedIds) ClaimBuildingId(ti, sid);
        } else if (oldRoot != null) {
            DestroyRoot(oldRoot);
        }
        ti.rebuilding = false;
    }
    void UpdateStreaming() {
        float loadDist = GetLoadDistance();
        int grid = GetTileGrid();
        double cellSize = tileHalf * 2;
        double d2 = cellSize / RENMETO.Core.CoordinateConverter.LatitudeMetersPerDegree;
        // The longitude step depends on centerLat, so the grid columns get wider in degrees away
        // from the equator and stay about cellSize metres wide.
        double d1 = cellSize / RENMETO.Core.CoordinateConverter.LongitudeMetersPerDegree(centerLat);
        // Tile centers snap to a fixed global grid of cellSize metres, so the same tile gets the
        // same id from any nearby center.
        double baseLat = (Math.Floor(centerLat / d2) + 0.5) * d2;
        double baseLon = (Math.Floor(centerLon / d1) + 0.5) * d1;
        List<TileInfo> toStart = new List<TileInfo>();
        for (int dy = -grid; dy <= grid; dy++)
        for (int dx = -grid; dx <= grid; dx++) {
            double tlat = baseLat + dy * d2;
            double tlon = baseLon + dx * d1;
            // Longitudes are wrapped into -180..180 and rows past a pole are skipped, so no tile
            // is made with an invalid coordinate.
            if (tlon > 180) tlon -= 360;
            if (tlon < -180) tlon += 360;
            if (tlat > 90 || tlat < -90) continue;
            string tid = TileCache.TileId(tlat, tlon, tileHalf * 2f);
            TileInfo ti;
            if (!tiles.TryGetValue(tid, out ti)) {
                ti = new TileInfo();
                ti.id = tid; ti.lat = tlat; ti.lon = tlon; ti.halfSize = tileHalf;
                tiles[tid] = ti;
            }
            // A tile already loaded is queued again only when a reload has been requested.
            if (ti.root == null || ti.reloadRequested) {
                if (!ti.loading && !queuedTiles.Contains(tid) && ti.nextTry <= Time.realtimeSinceStartup)
                { queuedTiles.Add(tid); toStart.Add(ti); }
            }
        }
        // [RENMETO-2026-09-09] Leading-tile anchor: while moving, queue tiles toward the
        // predicted position (current + dir * 4 s) so prefetch sits ahead of the
        // frontier instead of around the trailing edge. When the player stops,
        // lead == center and ordering reduces to the plain distance sort. The lead
        // is capped at 4 km.
        double leadLat = centerLat, leadLon = centerLon;
        try {
            float elapsed = Time.realtimeSinceStartup - lastLeadTime;
            // The lead is computed only when 0.5 s to 30 s have passed; a shorter gap gives noisy
            // speed and a longer one stale speed.
            if (elapsed > 0.5f && elapsed < 30f) {
                double speedDegPerSec = (centerLat - lastLeadLat) / elapsed;
                double speedDegPerSecLon = (centerLon - lastLeadLon) / elapsed;
                double secsAhead = 4.0;
                leadLat = centerLat + speedDegPerSec * secsAhead;
                leadLon = centerLon + speedDegPerSecLon * secsAhead;
                double dltLat = leadLat - centerLat;
                double dltLon = leadLon - centerLon;
                double dist = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, leadLat, leadLon);
                // Example: moving 2 km/s gives an 8 km lead; scale 0.5 pulls it back to 4 km along
                // the same heading.
                if (dist > 4000.0) {
                    double scale = 4000.0 / dist;
                    leadLat = centerLat + dltLat * scale;
                    leadLon = centerLon + dltLon * scale;
                }
            }
            lastLeadLat = centerLat;
            lastLeadLon = centerLon;
            lastLeadTime = Time.realtimeSinceStartup;
        } catch { }

        // [RENMETO-2026-06-23] STALE-QUEUE PURGE. Before adding new work, drop everything
        // queued that is outside the live load ring, so the queue only holds tiles
        // that are currently near and unloaded or awaiting a reload.
        ReprioritizeQueuedTiles(leadLat, leadLon, loadDist);
        // This sort uses squared degree distance to the lead point, not metres; it only orders
        // tiles, so the longitude stretch does not matter.
        toStart.Sort((a, b) => {
            double da2 = (a.lat - leadLat) * (a.lat - leadLat) + (a.lon - leadLon) * (a.lon - leadLon);
            double db2 = (b.lat - leadLat) * (b.lat - leadLat) + (b.lon - leadLon) * (b.lon - leadLon);
            return da2.CompareTo(db2);
        });
        // Split the warm-up queue: the nearest tiles begin immediately, while the
        // rest stay in a bounded buffer and enter as the tracked frontier drains.
        int immediate = 0;
        // toStart was already added to queuedTiles above; adding again is harmless because it is a
        // set.
        foreach (TileInfo immediateTile in toStart) {
            queuedTiles.Add(immediateTile.id);
            if (immediate < ImmediateTileCount) {
                pendingTiles.Enqueue(immediateTile);
                immediate++;
            } else prefetchTiles.Enqueue(immediateTile);
        }
        if (toStart.Count > 0 && Time.realtimeSinceStartup - lastQueueLog > 5f) {
            lastQueueLog = Time.realtimeSinceStartup;
            Debug.Log("[RENMETO] queued " + toStart.Count + " tiles at " + centerLat.ToString("F4") + "," + centerLon.ToString("F4") + " load=" + loadDist.ToString("F0") + "m immediate=" + immediate);
        }
        if (pendingRoutine == null && pendingTiles.Count > 0)
            pendingRoutine = StartCoroutine(StartTilesStaggered());
    }
    // Drain both queues, drop stale or out-of-range entries, and re-enqueue the
    // rest nearest to the lead point first.
    private void ReprioritizeQueuedTiles(double leadLat, double leadLon, float loadDist) {
        var stale = new List<TileInfo>();
        HashSet<string> seen = new HashSet<string>();
        while (pendingTiles.Count > 0) stale.Add(pendingTiles.Dequeue());
        while (prefetchTiles.Count > 0) stale.Add(prefetchTiles.Dequeue());
        // queuedTiles is rebuilt from the kept entries, so a dropped tile can be queued again by
        // the next UpdateStreaming.
        queuedTiles.Clear();
        List<TileInfo> relevant = new List<TileInfo>();
        // The purge uses the load distance plus one cell; a tile that passes here can still be
        // dropped by the starter if the center moves on.
        double hardMax = loadDist + tileHalf * 2;
        foreach (TileInfo ti in stale) {
            // seen drops a tile that was in both queues; the ReferenceEquals check drops a stale
            // TileInfo whose id was unloaded and created again.
            if (ti == null || !seen.Add(ti.id)) continue;
            TileInfo live;
            if (!tiles.TryGetValue(ti.id, out live) || !ReferenceEquals(live, ti) || ti.loading) continue;
            // Loaded tiles stay out unless a reload was requested.
            if (ti.root != null && !ti.reloadRequested) continue;
            if (RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > hardMax) continue;
            relevant.Add(ti);
        }
        relevant.Sort((a, b) => {
            double da = (a.lat - leadLat) * (a.lat - leadLat) + (a.lon - leadLon) * (a.lon - leadLon);
            double db = (b.lat - leadLat) * (b.lat - leadLat) + (b.lon - leadLon) * (b.lon - leadLon);
            return da.CompareTo(db);
        });
        int immediate = 0;
        foreach (TileInfo ti in relevant) {
            queuedTiles.Add(ti.id);
            if (immediate < ImmediateTileCount) { pendingTiles.Enqueue(ti); immediate++; }
            else prefetchTiles.Enqueue(ti);
        }
    }
    IEnumerator StartTilesStaggered() {
        // The loop keeps running while loads are in flight so the prefetch buffer can be drained
        // once they finish.
        while (pendingTiles.Count > 0 || prefetchTiles.Count > 0 || activeTileLoads > 0) {
            // Prefetched tiles enter only when nothing is pending or loading, five at a time, so
            // the nearest batch finishes before more work starts.
            if (pendingTiles.Count == 0 && activeTileLoads == 0 && prefetchTiles.Count > 0) {
                int batch = Math.Min(PrefetchBatchSize, prefetchTiles.Count);
                for (int prefetched = 0; prefetched < batch; prefetched++) pendingTiles.Enqueue(prefetchTiles.Dequeue());
            }
            while (activeTileLoads < RENMETO.Core.DifficultySettings.MaxConcurrentLoads && pendingTiles.Count > 0) {
                TileInfo ti = pendingTiles.Dequeue();
                queuedTiles.Remove(ti.id);
                TileInfo live;
                // A queued entry is skipped if its tile was unloaded or replaced, already loaded
                // without a reload, already loading, or now beyond the load distance plus one
                // cell.
                if (!tiles.TryGetValue(ti.id, out live) || !ReferenceEquals(live, ti) || (ti.root != null && !ti.reloadRequested) || ti.loading
                    || RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > GetLoadDistance() + tileHalf * 2) continue;
                activeTileLoads++;
                StartCoroutine(LoadQueuedTile(ti));
            }
            yield return null;
        }
        pendingRoutine = null;
        // Tiles queued after the loop ended are picked up by a new starter instead of waiting for
        // the next UpdateStreaming.
        if (pendingTiles.Count > 0) pendingRoutine = StartCoroutine(StartTilesStaggered());
    }
    IEnumerator LoadQueuedTile(TileInfo ti) {
        yield return StartCoroutine(LoadTile(ti));
        // The counter is decremented here instead of in LoadTile so every early exit of LoadTile
        // still frees its concurrency slot.
        activeTileLoads--;
        if (activeTileLoads < 0) activeTileLoads = 0;
        // Re-queue a tile whose reload is still pending.
        if (streamingEnabled && ti.reloadRequested && !ti.loading && tiles.ContainsKey(ti.id) && !queuedTiles.Contains(ti.id)) {
            ti.nextTry = 0f; queuedTiles.Add(ti.id); pendingTiles.Enqueue(ti);
        }
    }
    IEnumerator LoadTile(TileInfo ti) {
        if (ti.loading) yield break;
        ti.loading = true;
        bool refresh = ti.reloadRequested;
        if (refresh) {
            TileCache.RemoveParsed(ti.id);
        }
        // Reuse parsed data already held in memory instead of fetching again.
        ParsedTile memo = null;
        if (!refresh && TileCache.TryGetParsed(ti.id, out memo)) {
            ti.data = memo;
            string mem;
            if (TileCache.TryGetMemory(ti.id, out mem)) ti.pendingCacheJson = mem;
        } else {
            yield return StartCoroutine(OverpassClient.FetchTile(ti.lat, ti.lon, ti.halfSize, (json, parsed) => {
                ti.data = parsed;
                ti.pendingCacheJson = json;
                if (parsed != null) TileCache.PutParsed(ti.id, parsed);
            }, refresh, null));
        }
        if (ti.data != null) {
            // The build is rejected on no data or when all three lists are empty; a 10 s retry
            // time keeps an empty or failed tile from being refetched every pass.
            Debug.Log("[RENMETO] tile " + ti.id + " data blds=" + ti.data.buildings.Count + " roads=" + ti.data.roads.Count + " parking=" + ti.data.parkingLots.Count);
        }
        if (ti.data == null || (ti.data.buildings.Count == 0 && ti.data.roads.Count == 0 && ti.data.parkingLots.Count == 0)) { ti.loading = false; ti.nextTry = Time.realtimeSinceStartup + 10f; yield break; }
        if (!streamingEnabled) { ti.loading = false; yield break; }
        // If player moved far away while loading, drop it (will be re-queued when they return)
        try {
            if (RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > GetLoadDistance() + tileHalf * 4) { ti.loading = false; ti.nextTry = Time.realtimeSinceStartup + 15f; yield break; }
        } catch { }
        GameObject oldToRecover = refresh ? ti.root : null;
        bool oldRootWasActive = oldToRecover != null && oldToRecover.activeSelf;
        List<long> refreshStashedIds = refresh ? new List<long>(ti.liveIds) : null;
        // On a reload the old root is hidden, not destroyed, so it can come back if the new build
        // fails; its ids are released first so the new build can claim them.
        if (oldToRecover != null) {
            ReleaseTileIds(ti);
            oldToRecover.SetActive(false);
            ti.root = null;
        }
        yield return StartCoroutine(BuildTileMesh(ti));
        // Streaming was turned off during the build: the new root is dropped, the old one is shown
        // again and its ids are reclaimed, leaving the tile as it was before the reload.
        if (!streamingEnabled) {
            if (ti.root != null) {
                ReleaseTileIds(ti);
                DestroyRoot(ti.root);
            }
            if (oldToRecover != null) oldToRecover.SetActive(oldRootWasActive);
            ti.root = null;
            ti.loading = false;
            if (refreshStashedIds != null) foreach (long sid in refreshStashedIds) ClaimBuildingId(ti, sid);
            yield break;
        }
        // The reload built nothing: keep the previous meshes and ids and retry in 10 s, leaving
        // reloadRequested set so LoadQueuedTile queues it again.
        if (ti.root == null && oldToRecover != null) {
            ti.root = oldToRecover;
            oldToRecover.SetActive(oldRootWasActive);
            if (refreshStashedIds != null) foreach (long sid in refreshStashedIds) ClaimBuildingId(ti, sid);
            ti.loading = false;
            ti.nextTry = Time.realtimeSinceStartup + 10f;
            yield break;
        }
        // Only a successful replacement destroys the old root, so old and new never both stay
        // alive.
        if (oldToRecover != null && oldToRecover != ti.root) DestroyRoot(oldToRecover);
        ti.reloadRequested = false;
        ti.loading = false;
        if (ti.root == null) {
            // Nothing was built: retry in 30 s.
            if (ti.nextTry <= Time.realtimeSinceStartup) ti.nextTry = Time.realtimeSinceStartup + 30f;
            yield break;
        }
        ti.nextTry = 0f;
        ti.loadedTime = Time.realtimeSinceStartup;
    }

    IEnumerator BuildTileMesh(TileInfo ti) {
        // A tile that was already built keeps its set tier; only a new tile takes one from
        // distance, without hysteresis.
        int lodTier;
        if (ti.lodTier >= 0) lodTier = ti.lodTier;
        else lodTier = GetLodTier(ti);
        ti.lodTier = lodTier;
        int maxPer = GetMaxPerTile(lodTier);
        bool near = lodTier <= 0;
        bool doBuildings = lodTier <= 0;
        bool doParking = lodTier <= 0;
        CelestialBody body = null;
        try { body = FlightGlobals.GetHomeBody(); } catch { }
        if (body == null) { ti.loading = false; yield break; }
        Vector3d centerWorld = body.GetWorldSurfacePosition(ti.lat, ti.lon, 0.0);
        ti.centerWorld = centerWorld;
        GameObject go = new GameObject("tile_" + ti.id);
        go.transform.position = centerWorld.ToVector3();
        try {
            Vector3d up = (centerWorld - body.position).normalized;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, up.ToVector3());
        } catch { }
        ti.root = go;
        // The bounds are 2.5 half-sizes wide, a little larger than the 2 half-size cell, and 2000
        // high.
        ti.bounds = new Bounds(go.transform.position, new Vector3((float)ti.halfSize * 2.5f, 2000f, (float)ti.halfSize * 2.5f));
        if (aeroFxIgnoreLayer >= 0) go.layer = aeroFxIgnoreLayer;

        // [RENMETO-2026-02-26] Keep only buildings owned by this tile, off landmark sites
        // and the runway, then cap them at maxPer.
        List<BuildingData> selectedBuildings = new List<BuildingData>(ti.data.buildings);
        selectedBuildings.RemoveAll(b =>
            b == null || b.footprint == null || b.footprint.Count < 3
            || !IsOwnedByTile(b.footprint, ti.lat, ti.lon, ti.halfSize)
            || IsOnLandmarkSite(b.footprint) || IsOnKscRunway(b.footprint));
        // The list is capped before the overlap filter runs, so the filter works on at most maxPer
        // buildings.
        selectedBuildings = SelectBuildings(selectedBuildings, ti.lat, ti.lon, ti.halfSize, maxPer);
        selectedBuildings = FilterOverlappingBuildings(selectedBuildings);

        int bldTotal = selectedBuildings.Count;
        int bldIdx = 0;
        int workDone = 0;
        int built = 0;
        int ldSpawned = 0;
        float lastChunkYield = Time.realtimeSinceStartup;
        double loadDist = GetLoadDistance() + tileHalf * 4;
        try {
            double playerDist = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
            // A tile whose center moved beyond the load distance plus two cells is dropped before
            // any mesh is built.
            if (playerDist > loadDist) {
                DestroyTileRoot(ti);
                ti.loading = false;
                ti.nextTry = Time.realtimeSinceStartup + 15f;
                yield break;
            }
        } catch { }
        Vector3d easting = new Vector3d(1, 0, 0);
        Vector3d northing = new Vector3d(0, 0, 1);
        bool terrainBasisValid = false;
        try {
            Vector3d terrainCenterWorld = RENMETO.Core.CoordinateConverter.GetTerrainSurfacePosition(body, ti.lat, ti.lon);
            // A point 0.001 degrees east gives the local east direction on the terrain surface;
            // its part along up is removed so easting lies in the tangent plane.
            Vector3d terrainEastWorld = RENMETO.Core.CoordinateConverter.GetTerrainSurfacePosition(body, ti.lat, ti.lon + 0.001);
            Vector3d rel0 = terrainCenterWorld - body.position;
            Vector3d localUp = rel0.normalized;
            Vector3d rel1 = terrainEastWorld - terrainCenterWorld;
            Vector3d rel2 = rel1 - localUp * Vector3d.Dot(rel1, localUp);
            Vector3d localEasting = rel2.normalized;
            Vector3d rel3 = Vector3d.Cross(localEasting, localUp);
            Vector3d localNorthing = rel3.normalized;
            if (MeshGuard.IsValidWorld(localEasting) && MeshGuard.IsValidWorld(localNorthing)
                && localEasting.sqrMagnitude > 0.5 && localNorthing.sqrMagnitude > 0.5) {
                easting = localEasting;
                northing = localNorthing;
                terrainBasisValid = true;
            }
        } catch {
            terrainBasisValid = false;
        }
        if (!terrainBasisValid) {
            DestroyTileRoot(ti);
            ti.nextTry = Time.realtimeSinceStartup + 10f;
            yield break;
        }

        // Near tiles build up to 400 detailed models, mid tiles up to 48 (or maxPer if smaller),
        // far tiles none; near buildings past the cap are still built, just not detailed.
        int bldCap = lodTier == LODNear ? DetailedBuildingsPerTile : (lodTier == LODMid ? Math.Min(48, maxPer) : 0);
        HashSet<long> builtBldIds = new HashSet<long>();
        int dupSkip = 0;
        // [RENMETO-2026-09-03 17:26] Tile-scoped batched build. Batched footprints are
        // collected per facade texture type and emitted together; the first bldCap
        // buildings of a near tile are built as detailed models.
        BakedTileBatches bakedBatches = new BakedTileBatches();
        for (; bldIdx < bldTotal; bldIdx++) {
            BuildingData bld = selectedBuildings[bldIdx];
            if (bld.footprint == null || bld.footprint.Count < 3) continue;
            // builtBldIds skips a repeat in this list, and the global claim skips a way another
            // live tile already owns.
            if (!builtBldIds.Add(bld.id)) continue;
            // Global claim: a way already built by another tile is skipped.
            if (!ClaimBuildingId(ti, bld.id)) {
                dupSkip++;
                continue;
            }
            bool detailed = doBuildings && bldIdx < bldCap;
            bool built_this = false;
            try { built_this = RENMETO.Generation.BuildingMeshBuilder.BuildLocalBatched(bld, go.transform, body, farMat, midMat, detailed, near, bakedBatches, easting, northing); }
            catch (Exception be) { if (built < 3) Debug.Log("[RENMETO] bld err " + be.Message); }
            if (built_this) built++;
            workDone++;
            // The build yields every second building once 2.5 ms of the frame have passed.
            if ((workDone & 1) == 0 && Time.realtimeSinceStartup - lastChunkYield > 0.0025f) { yield return null; lastChunkYield = Time.realtimeSinceStartup; }
        }
        double tileDist = 0.0;
        try { tileDist = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon); } catch { }
        // Baked extrusions, and colliders in the combine step, are kept for near tiles and any
        // tile under 4 km away.
        bool allowBakedExtrusions = lodTier == LODNear || tileDist < 4000.0;
        IEnumerator bakedRoutine = bakedBatches.EmitRoutine(go.transform, allowBakedExtrusions, true);
        yield return StartCoroutine(bakedRoutine);
        try {
            foreach (string texType in bakedBatches.usedTexTypes) SharedMats.QueueExternalFacade(texType);
        } catch { }

        List<RoadData> roadsInsideTile = new List<RoadData>();
        HashSet<long> acceptedRoadIds = new HashSet<long>();
        int r = 0;
        for (; r < ti.data.roads.Count; r++) {
            // The root can be destroyed while this coroutine waits, so each yield point checks go
            // again.
            if (go == null || !streamingEnabled) { ti.loading = false; yield break; }
            RoadData road = ti.data.roads[r];
            if (road != null && road.points != null && road.points.Count >= 2
                && acceptedRoadIds.Add(road.id)
                && RoadIntersectsTile(road.points, ti.lat, ti.lon, ti.halfSize)
                && !IsOnKscRunway(road.points))
                roadsInsideTile.Add(road);
            if (go == null || !streamingEnabled) { ti.loading = false; yield break; }
            if (Time.realtimeSinceStartup - lastChunkYield > 0.0025f) { yield return null; lastChunkYield = Time.realtimeSinceStartup; }
            try {
                double playerDist = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
                if (playerDist > loadDist) { DestroyTileRoot(ti); ti.loading = false; ti.nextTry = Time.realtimeSinceStartup + 15f; yield break; }
            } catch { }
        }
        // [RENMETO-2026-02-26] Divide-and-conquer: OSM often lists roads neighbour-first, so selecting
        // by file order can fill the cap with gravel tracks while every asphalt way sits
        // later in the JSON. Selection is spread over cells, widest roads first.
        int roadRejectedTotal = roadsInsideTile.Count;
        // Road caps are 700 far, 1500 mid and 4000 near.
        int roadCap = lodTier == LODFar ? 700 : (lodTier == LODMid ? 1500 : 4000);
        roadsInsideTile = SelectRoads(roadsInsideTile, ti.lat, ti.lon, ti.halfSize, roadCap);
        int roadTotal = roadsInsideTile.Count;
        {
            Debug.Log("[RENMETO] tile " + ti.id + " roads source=" + ti.data.roads.Count + " eligible=" + roadRejectedTotal + " selected=" + roadTotal);
        }
        int rdBuilt = 0;
        float lastRoadLog = -999f;
        float roadIdx = 0.5f;
        for (int ri = 0; ri < roadTotal; ri++) {
            RoadData road = roadsInsideTile[ri];
            GameObject roadGo = null;
            if (go == null || !streamingEnabled) { ti.loading = false; yield break; }
            // Each road builds in small vertex chunks via yield.
            IEnumerator roadRoutine = RoadMeshBuilder.BuildLocalRoutine(road, go.transform, body, roadMat, ti.lat, ti.lon, ti.halfSize, g => roadGo = g, near, roadIdx);
            // The road routine is stepped by hand so an exception from one road is logged and
            // skips that road, not the whole tile.
            try {
                while (go != null && streamingEnabled) {
                    object rcur;
                    try { if (!roadRoutine.MoveNext()) break; rcur = roadRoutine.Current; }
                    catch (Exception rbe) {
                        Debug.LogWarning("[RENMETO] tile " + ti.id + " road " + road.id + " err " + rbe.Message);
                        break;
                    }
                    yield return rcur;
                }
            } finally {
                IDisposable roadDisposable = roadRoutine as IDisposable;
                if (roadDisposable != null) roadDisposable.Dispose();
            }
            if (go == null || !streamingEnabled) { ti.loading = false; yield break; }
            if (roadGo != null) {
                rdBuilt++;
            }
            workDone++;
            if (Time.realtimeSinceStartup - lastRoadLog > 10f) {
                lastRoadLog = Time.realtimeSinceStartup;
                Debug.Log("[RENMETO] tile " + ti.id + " road progress " + (ri + 1) + "/" + roadTotal);
            }
            try {
                double playerDist = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
                if (playerDist > loadDist) { DestroyTileRoot(ti); ti.loading = false; ti.nextTry = Time.realtimeSinceStartup + 15f; yield break; }
            } catch { }
            if (Time.realtimeSinceStartup - lastChunkYield > 0.0025f) { yield return null; lastChunkYield = Time.realtimeSinceStartup; }
        }

        int pkBuilt = 0;
        if (doParking) {
            List<ParkingData> selectedParking = new List<ParkingData>(ti.data.parkingLots);
            HashSet<long> parkingIds = new HashSet<long>();
            selectedParking.RemoveAll(p => p == null || p.footprint == null || p.footprint.Count < 3
                || !IsOwnedByTile(p.footprint, ti.lat, ti.lon, ti.halfSize)
                || IsOnLandmarkSite(p.footprint) || IsOnKscRunway(p.footprint)
                || !parkingIds.Add(p.id));
            int pkLimit = Math.Min(selectedParking.Count, MaxParkingLotsPerTile);
            for (int pi = 0; pi < pkLimit; pi++) {
                ParkingData pk = selectedParking[pi];
                GameObject pkGo = null;
                try { pkGo = ParkingLotMeshBuilder.BuildLocal(pk, go.transform, body, roadMat); }
                catch { }
                if (pkGo != null) pkBuilt++;
                workDone++;
                if ((workDone & 1) == 0 && Time.realtimeSinceStartup - lastChunkYield > 0.0025f) { yield return null; lastChunkYield = Time.realtimeSinceStartup; }
            }
        }
        // [RENMETO-2026-09-12 08:32] Landmarks with dedicated models are spawned for this
        // tile; OSM footprints on their sites were filtered out above.
        {
            List<LandmarkDef> tileLandmarks = new List<LandmarkDef>();
            bool ldHit = false;
            try { ldHit = RENMETO.Generation.LandmarkBuilder.TryGetLandmarksForTile(ti.lat, ti.lon, ti.halfSize, tileLandmarks); }
            catch (Exception ldqe) { Debug.Log("[RENMETO] landmark query err " + ldqe.Message); }
            if (ldHit) {
                foreach (LandmarkDef ldf in tileLandmarks) {
                    try { if (RENMETO.Generation.LandmarkBuilder.Spawn(ldf, go.transform, body) != null) ldSpawned++; }
                    catch (Exception ldse) { Debug.Log("[RENMETO] landmark spawn err " + ldse.Message); }
                    yield return null;
                }
            }
        }
        IEnumerator combineRoutine = CombineTileMeshes(go, allowBakedExtrusions);
        yield return StartCoroutine(combineRoutine);
        SetLayerRecursively(go, aeroFxIgnoreLayer);
        // A root with nothing built is destroyed and the tile retries in 30 s.
        if (built == 0 && rdBuilt == 0 && pkBuilt == 0 && ldSpawned == 0) {
            Debug.LogWarning("[RENMETO] tile " + ti.id + " built no meshes LOD=" + lodTier + " dupSkip=" + dupSkip);
            ti.root = null;
            DestroyRoot(go);
            ti.nextTry = Time.realtimeSinceStartup + 30f;
            yield break;
        }
        Debug.Log("[RENMETO] tile " + ti.id + " built LOD=" + lodTier + " blds=" + built + " roads=" + rdBuilt + "/" + roadTotal + "(in " + roadsInsideTile.Count + ") parking=" + pkBuilt + " dupSkip=" + dupSkip + " [RENMETO-2026-09-12]");
        // Persist the raw payload on a background thread.
        string saveId = ti.id;
        string saveJson = ti.pendingCacheJson;
        ti.pendingCacheJson = null;
        // Payloads of 50 characters or less are not written to the cache.
        if (!string.IsNullOrEmpty(saveJson) && saveJson.Length > 50) {
            try {
                System.Threading.ThreadPool.QueueUserWorkItem(state => {
                    try { TileCache.Put(saveId, saveJson); } catch { }
                });
            } catch { }
        }
    }

    /// True if the footprint's center lies inside an excluded landmark site.
    private static bool IsOnLandmarkSite(List<double[]> points) {
        if (points == null) return false;
        // The center is the plain average of the points in degrees.
        double lat = 0.0, lon = 0.0; int n = 0;
        foreach (double[] pt in points) {
            if (pt == null || pt.Length < 2) continue;
            lat += pt[0]; lon += pt[1]; n++;
        }
        if (n == 0) return false;
        try { return RENMETO.Generation.LandmarkBuilder.IsExcluded(lat / n, lon / n); } catch { return false; }
    }

    /// [RENMETO-2026-06-27] True if any point of the way lies within 3.5 km of the
    /// SpaceCenter Runway spawn's real world position, or within 3.5 km of the
    /// fixed fallback position.
    private static bool IsOnKscRunway(List<double[]> points) {
        if (points == null) return false;
        // The runway found from the game is checked first; the fixed position is checked in any
        // case, before PrimeRunwayBounds has succeeded too.
        if (runwayWorldReady) {
            for (int i = 0; i < points.Count; i++) {
                double[] pt = points[i];
                if (pt == null || pt.Length < 2) continue;
                if (RENMETO.Core.CoordinateConverter.HaversineDist(runwayLat, runwayLon, pt[0], pt[1]) <= 3500.0) return true;
            }
        }
        // Fixed fallback position, checked in any case.
        for (int i = 0; i < points.Count; i++) {
            double[] pt = points[i];
            if (pt == null || pt.Length < 2) continue;
            if (RENMETO.Core.CoordinateConverter.HaversineDist(28.5320733, -80.66050991, pt[0], pt[1]) <= 3500.0) return true;
        }
        return false;
    }

    // A way belongs to the single tile whose half-open cell contains its center,
    // so one footprint is never built by several adjacent tiles.
    private bool IsOwnedByTile(List<double[]> points, double lat, double lon, double radius) {
        double ctrLat, ctrLon;
        if (!GetAverage(points, out ctrLat, out ctrLon)) return false;
        double halfLatRange = radius / RENMETO.Core.CoordinateConverter.LatitudeMetersPerDegree;
        double halfLonRange = radius / RENMETO.Core.CoordinateConverter.LongitudeMetersPerDegree(lat);
        double dLat = ctrLat - lat;
        double dLon = LongitudeDelta(ctrLon, lon);
        const double eps = 1e-9;
        // The lower edge is inclusive and the upper edge exclusive, so a center on a shared border
        // belongs to exactly one tile. eps moves both edges the same way to absorb rounding.
        return dLat >= -halfLatRange - eps && dLat < halfLatRange - eps
            && dLon >= -halfLonRange - eps && dLon < halfLonRange - eps;
    }

    private bool RoadIntersectsTile(List<double[]> points, double lat, double lon, double radius) {
        if (points == null) return false;
        for (int i = 0; i + 1 < points.Count; i++) {
            double t0, t1;
            if (RoadMeshBuilder.TryClipSegment(points[i], points[i + 1], lat, lon, radius, out t0, out t1) && t1 > t0) return true;
        }
        return false;
    }

    /// [RENMETO-2026-09-04] Coarse 8x8 tile-local density grid selection. Emission follows
    /// a round-robin cell order so the cap is geographically even (dense downtown can
    /// no longer tile-fill the whole cap while thin farmland cells get zero buildings).
    private List<BuildingData> SelectBuildings(List<BuildingData> buildings, double lat, double lon, double radius, int max) {
        // With no more buildings than the cap, the list is returned unchanged in its original
        // order.
        if (buildings == null || buildings.Count <= max) return buildings;
        double halfLatRange = radius / RENMETO.Core.CoordinateConverter.LatitudeMetersPerDegree;
        double halfLonRange = radius / RENMETO.Core.CoordinateConverter.LongitudeMetersPerDegree(lat);
        List<List<BuildingData>> cells = new List<List<BuildingData>>();
        for (int i = 0; i < 64; i++) cells.Add(new List<BuildingData>());
        foreach (BuildingData b in buildings) {
            double avgLat, avgLon;
            if (!GetAverage(b.footprint, out avgLat, out avgLon)) continue;
            // Both coordinates are scaled to 0..1 over the tile, then to 0..7. Example: a center
            // on the west edge gives 0, cell column 0; one on the east edge clamps to column 7.
            double dLon = (LongitudeDelta(avgLon, lon) + halfLonRange) / (halfLonRange * 2.0);
            double dLat = (avgLat - lat + halfLatRange) / (halfLatRange * 2.0);
            int gx = Mathf.Clamp((int)(dLon * 8.0), 0, 7);
            int gy = Mathf.Clamp((int)(dLat * 8.0), 0, 7);
            cells[gy * 8 + gx].Add(b);
        }
        List<BuildingData> selected = new List<BuildingData>(max);
        int cursor = 0;
        // Round robin: pass k takes the k-th building of every cell, so a crowded cell cannot use
        // up the cap before a sparse one gets any.
        while (selected.Count < max) {
            bool anyLeft = false;
            foreach (List<BuildingData> cell in cells) {
                if (cursor >= cell.Count) continue;
                selected.Add(cell[cursor]);
                anyLeft = true;
                if (selected.Count >= max) break;
            }
            if (!anyLeft) break;
            cursor++;
        }
        return selected;
    }

    // [RENMETO-2026-09-30] Remove duplicate and overlapping buildings. Larger buildings
    // are kept first; a later one is dropped when either center lies inside the
    // other or their padded bounding boxes overlap by more than the threshold
    // relative to the smaller area.
    private const double BUILDING_OVERLAP_THRESHOLD = 0.12;
    private List<BuildingData> FilterOverlappingBuildings(List<BuildingData> buildings) {
        if (buildings == null || buildings.Count < 2) return buildings;
        // Dedup by id first.
        HashSet<long> seenIds = new HashSet<long>();
        List<BuildingData> deduped = new List<BuildingData>(buildings.Count);
        foreach (BuildingData b in buildings) {
            if (b == null) continue;
            if (!seenIds.Add(b.id)) continue;
            deduped.Add(b);
        }
        buildings = deduped;
        if (buildings.Count < 2) return buildings;
        var bboxes = new List<Tuple<BuildingData, double, double, double, double, double>>();
        // 0.000035 degrees is about 3.5 m of latitude; in longitude it is less away from the
        // equator.
        const double bboxPad = 0.000035; // ~3.5 m padding around the lat/lon bbox
        foreach (BuildingData b in buildings) {
            if (b == null || b.footprint == null || b.footprint.Count < 3) continue;
            double minLat = double.MaxValue, maxLat = double.MinValue, minLon = double.MaxValue, maxLon = double.MinValue;
            foreach (double[] p in b.footprint) {
                if (p == null || p.Length < 2) continue;
                if (p[0] < minLat) minLat = p[0];
                if (p[0] > maxLat) maxLat = p[0];
                if (p[1] < minLon) minLon = p[1];
                if (p[1] > maxLon) maxLon = p[1];
            }
            if (minLat == double.MaxValue) continue;
            double area = 0.0;
            for (int i = 0; i < b.footprint.Count; i++) {
                double[] a = b.footprint[i];
                double[] c = b.footprint[(i + 1) % b.footprint.Count];
                if (a == null || c == null || a.Length < 2 || c.Length < 2) continue;
                // Shoelace sum in squared degrees; it is only compared with other areas and with
                // the overlap box, so the unit does not matter.
                area += (c[0] - a[0]) * (c[1] + a[1]);
            }
            area = Math.Abs(area);
            bboxes.Add(new Tuple<BuildingData, double, double, double, double, double>(b, minLat - bboxPad, maxLat + bboxPad, minLon - bboxPad, maxLon + bboxPad, area));
        }
        bboxes.Sort((x, y) => y.Item6.CompareTo(x.Item6)); // keep the larger of two heavily overlapped
        List<BuildingData> kept = new List<BuildingData>(bboxes.Count);
        List<Tuple<BuildingData, double, double, double, double, double>> accepted = new List<Tuple<BuildingData, double, double, double, double, double>>();
        foreach (var cur in bboxes) {
            bool drop = false;
            foreach (var prev in accepted) {
                // The strict comparisons mean boxes that only touch do not count as overlapping.
                bool dlat = cur.Item2 < prev.Item3 && cur.Item3 > prev.Item2;
                bool dlon = cur.Item4 < prev.Item5 && cur.Item5 > prev.Item4;
                if (!(dlat && dlon)) continue;
                double avgLat, avgLon;
                if (GetAverage(cur.Item1.footprint, out avgLat, out avgLon) && PointInPolygon(avgLat, avgLon, prev.Item1.footprint)) {
                    drop = true;
                    break;
                }
                if (GetAverage(prev.Item1.footprint, out avgLat, out avgLon) && PointInPolygon(avgLat, avgLon, cur.Item1.footprint)) {
                    drop = true;
                    break;
                }
                double oMinLat = Math.Max(cur.Item2, prev.Item2), oMaxLat = Math.Min(cur.Item3, prev.Item3);
                double oMinLon = Math.Max(cur.Item4, prev.Item4), oMaxLon = Math.Min(cur.Item5, prev.Item5);
                if (!(oMinLat < oMaxLat && oMinLon < oMaxLon)) continue;
                double overlap = (oMaxLat - oMinLat) * (oMaxLon - oMinLon);
                double smaller = Math.Min(cur.Item6, prev.Item6);
                // A building of zero area cannot be judged by ratio and passes this test.
                if (smaller <= 0) continue;
                // Example: a 100-unit smaller area and a 15-unit box overlap give 0.15, above
                // 0.12, so the later, smaller building is dropped.
                if (overlap / smaller > BUILDING_OVERLAP_THRESHOLD) {
                    drop = true;
                    break;
                }
            }
            if (drop) continue;
            kept.Add(cur.Item1);
            accepted.Add(cur);
        }
        return kept;
    }

    private bool PointInPolygon(double lat, double lon, List<double[]> poly) {
        if (poly == null || poly.Count < 3) return false;
        bool inside = false;
        int j = poly.Count - 1;
        for (int i = 0; i < poly.Count; i++) {
            double[] pi = poly[i], pj = poly[j];
            if (pi == null || pj == null || pi.Length < 2 || pj.Length < 2) { j = i; continue; }
            double latI = pi[0], lonI = pi[1], latJ = pj[0], lonJ = pj[1];
            // An edge that spans more than 180 degrees of longitude crosses the antimeridian and
            // is skipped.
            if (Math.Abs(lonI - lonJ) > 180.0) { j = i; continue; }
            // The 1e-12 keeps the division finite; the first condition already rules out a
            // horizontal edge.
            if (((latI > lat) != (latJ > lat)) && (lon < (lonJ - lonI) * (lat - latI) / (latJ - latI + 1e-12) + lonI))
                inside = !inside;
            j = i;
        }
        return inside;
    }
    private List<RoadData> SelectRoads(List<RoadData> roads, double lat, double lon, double radius, int max) {
        if (roads == null || roads.Count <= max) return roads;
        double halfLatRange = radius / RENMETO.Core.CoordinateConverter.LatitudeMetersPerDegree;
        double halfLonRange = radius / RENMETO.Core.CoordinateConverter.LongitudeMetersPerDegree(lat);
        List<List<RoadData>> cells = new List<List<RoadData>>();
        for (int i = 0; i < 64; i++) cells.Add(new List<RoadData>());
        foreach (RoadData rd in roads) {
            double roadLat, roadLon;
            if (!GetRoadCenter(rd, lat, lon, out roadLat, out roadLon)) continue;
            double dLon = (LongitudeDelta(roadLon, lon) + halfLonRange) / (halfLonRange * 2.0);
            double dLat = (roadLat - lat + halfLatRange) / (halfLatRange * 2.0);
            int gx = Mathf.Clamp((int)(dLon * 8.0), 0, 7), gy = Mathf.Clamp((int)(dLat * 8.0), 0, 7);
            cells[gy * 8 + gx].Add(rd);
        }
        // Each cell is sorted widest first, then by id, so the round robin takes the main roads of
        // each cell first and the order is stable between builds.
        foreach (List<RoadData> cell in cells) cell.Sort((a, b) => {
            float wa = 5f, wb = 5f;
            try { wa = RENMETO.Data.OsmTags.RoadWidth(a != null ? a.highwayType : null); } catch { }
            try { wb = RENMETO.Data.OsmTags.RoadWidth(b != null ? b.highwayType : null); } catch { }
            int byWidth = wb.CompareTo(wa);
            if (byWidth == 0) return a.id.CompareTo(b.id);
            return byWidth;
        });
        List<RoadData> selected = new List<RoadData>(max);
        int cursor = 0;
        while (selected.Count < max) {
            bool anyLeft = false;
            foreach (List<RoadData> cell in cells) {
                if (cursor >= cell.Count) continue;
                selected.Add(cell[cursor]);
                anyLeft = true;
                if (selected.Count >= max) break;
            }
            if (!anyLeft) break;
            cursor++;
        }
        return selected;
    }

    /// <summary>
    /// A road is placed by its point nearest the tile center, not its average, so a long road
    /// crossing the tile lands in a cell inside it.
    /// </summary>
    private bool GetRoadCenter(RoadData road, double lat, double lon, out double roadLat, out double roadLon) {
        roadLat = 0; roadLon = 0;
        if (road == null || road.points == null) return false;
        double best = double.MaxValue; int count = 0;
        foreach (double[] p in road.points) {
            if (p == null || p.Length < 2) continue;
            double dLat = p[0] - lat, dLon = LongitudeDelta(p[1], lon);
            double d = dLat * dLat + dLon * dLon;
            if (d < best) { best = d; roadLat = p[0]; roadLon = p[1]; }
            count++;
        }
        return count > 0;
    }

    private bool GetAverage(List<double[]> points, out double lat, out double lon) {
        lat = 0; lon = 0;
        if (points == null) return false;
        int count = 0;
        foreach (double[] p in points) { if (p == null || p.Length < 2) continue; lat += p[0]; lon += p[1]; count++; }
        if (count == 0) return false;
        lat /= count; lon /= count; return true;
    }

    private double LongitudeDelta(double lon, double center) {
        // Wraps the difference into -180..180. Example: 179 against -179 gives -2, not 358.
        double d = lon - center;
        while (d > 180) d -= 360;
        while (d < -180) d += 360;
        return d;
    }

    // [RENMETO-2026-02-21] Mesh combine with material grouping. Child meshes are grouped
    // by material into batches of at most 60000 vertices, yielding every 32 scanned
    // children and before each batch. baked_ objects from BakedTileBatches are left
    // as they are. Colliders are added when requested, except on marking materials.
    IEnumerator CombineTileMeshes(GameObject root, bool addColliders) {
        if (root == null) yield break;
        Dictionary<Material, List<MeshBatch>> batches = new Dictionary<Material, List<MeshBatch>>();
        List<GameObject> sources = new List<GameObject>();
        int scanned = 0;
        foreach (Transform child in root.transform) {
            if (child == null) continue;
            // Baked extrusions carry their own materials and UVs and stay separate.
            if (child.name != null && child.name.StartsWith("baked_")) continue;
            MeshRenderer[] renderers = child.GetComponentsInChildren<MeshRenderer>(true);
            bool anyCombined = false;
            foreach (MeshRenderer mr in renderers) {
                if (mr == null) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || mr.sharedMaterial == null) continue;
                Mesh sourceMesh = mf.sharedMesh;
                // Meshes over 60000 vertices stay as they are; the rest of the tile still
                // combines.
                if (sourceMesh.vertexCount > 60000) continue;  // > 16-bit index capacity; other mesh still combines
                List<MeshBatch> mlist;
                if (!batches.TryGetValue(mr.sharedMaterial, out mlist)) {
                    mlist = new List<MeshBatch>();
                    batches.Add(mr.sharedMaterial, mlist);
                }
                MeshBatch current = mlist.Count > 0 ? mlist[mlist.Count - 1] : null;
                // A new batch starts when this mesh would push the total over 60000 vertices, so
                // each combined mesh stays within 16-bit indices.
                if (current == null || current.vertices + sourceMesh.vertexCount > 60000) {
                    current = new MeshBatch();
                    current.material = mr.sharedMaterial;
                    current.castShadows = mr.shadowCastingMode != ShadowCastingMode.Off;
                    current.receiveShadows = mr.receiveShadows;
                    mlist.Add(current);
                } else {
                    // A batch casts or receives shadows if any of its renderers does.
                    if (mr.shadowCastingMode != ShadowCastingMode.Off) current.castShadows = true;
                    if (mr.receiveShadows) current.receiveShadows = true;
                }
                CombineInstance ci = new CombineInstance();
                ci.mesh = sourceMesh;
                // Accumulate the transforms of nested objects up to the tile root.
                Matrix4x4 localTransform = Matrix4x4.identity;
                Transform current2 = mf.transform;
                while (current2 != null && current2 != root.transform) {
                    // The product runs from the mesh object up to the root, giving a matrix
                    // relative to the root; combined meshes are placed at the root's origin.
                    localTransform = (Matrix4x4.TRS(current2.localPosition, current2.localRotation, current2.localScale) * localTransform);
                    current2 = current2.parent;
                    if (current2 == null) break;
                }
                ci.transform = localTransform;
                current.items.Add(ci);
                current.vertices += sourceMesh.vertexCount;
                anyCombined = true;
            }
            if (anyCombined) sources.Add(child.gameObject);
            if ((++scanned & 31) == 0) yield return null;
        }
        foreach (KeyValuePair<Material, List<MeshBatch>> kv in batches) {
            foreach (MeshBatch batch in kv.Value) {
                if (batch.items.Count == 0) continue;
                yield return null;
                Mesh combined = new Mesh();
                combined.name = "tile_mesh";
                // Sub-meshes are merged, transforms applied, and lightmap data ignored.
                combined.CombineMeshes(batch.items.ToArray(), true, true, false);
                try { combined.RecalculateBounds(); } catch { }
                GameObject comb = MeshObject.Add(root, "tile_batch", Vector3.zero, combined, batch.material, batch.receiveShadows, null, null, batch.castShadows);
                if (addColliders && !ParkingLotMeshBuilder.IsMarkingMaterial(batch.material)) { var mc = comb.AddComponent<MeshCollider>(); mc.sharedMesh = combined; mc.convex = false; }
            }
        }
        // A source is destroyed only when at least one of its meshes was combined; children left
        // out stay visible.
        foreach (GameObject src in sources) UnityEngine.Object.Destroy(src);
    }

    // Set the layer on an object and all its descendants.
    void SetLayerRecursively(GameObject root, int layer) {
        if (root == null || layer < 0) return;
        root.layer = layer;
        foreach (Transform child in root.transform) SetLayerRecursively(child.gameObject, layer);
    }

    void UnloadTile(string id) {
        TileInfo ti;
        if (!tiles.TryGetValue(id, out ti)) return;
        DestroyTileRoot(ti);
        ti.loading = false;
        tiles.Remove(id);
    }

    /// <summary>
    /// Ids are released before the root is destroyed, so this tile's ways can be claimed right away
    /// by another tile.
    /// </summary>
    private void DestroyTileRoot(TileInfo ti) {
        if (ti == null) return;
        ReleaseTileIds(ti);  // [RENMETO-2026-09-09] free this tile's footprint claims
        GameObject root = ti.root;
        ti.root = null;
        DestroyRoot(root);
    }

    private void DestroyRoot(GameObject root) {
        if (root == null) return;
        try {
            // [RENMETO-2026-09-03 17:26] Destroy() does NOT free Mesh memory. Free every
            // MeshFilter mesh (nested or direct) before the root is destroyed so tile
            // churn does not leak native meshes.
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true)) {
                if (mf != null && mf.sharedMesh != null) {
                    try { UnityEngine.Object.Destroy(mf.sharedMesh); } catch { }
                }
            }
            UnityEngine.Object.Destroy(root);
        } catch { }
    }

    public void CleanupAll() {
        foreach (string id in new List<string>(tiles.Keys)) UnloadTile(id);
        tiles.Clear();
        // Release shared/finalized geometry resources whose lifetime belongs to
        // these builders rather than to any one tile root.
        try { SharedMats.Cleanup(); } catch { }
        try { RoadMeshBuilder.Cleanup(); } catch { }
        try { ParkingLotMeshBuilder.Cleanup(); } catch { }
        try { CityLightsBuilder.Cleanup(); } catch { }
        if (farMat != null) Destroy(farMat);
        if (midMat != null) Destroy(midMat);
        if (roadMat != null) Destroy(roadMat);
    }

    /// <summary>
    /// Force every tile within the load ring to fetch and rebuild its data.
    /// The old meshes stay until the replacement finishes; an incomplete
    /// replacement keeps its previous meshes and retries.
    /// </summary>
    public void ReloadLoadedTiles() {
        OverpassClient.CancelRequests();
        pendingTiles.Clear();
        prefetchTiles.Clear();
        queuedTiles.Clear();
        // Refresh the ring first so tiles around the current center are known.
        if (hasCenter) UpdateStreaming();
        List<TileInfo> queued = new List<TileInfo>();
        int requested = 0;
        // Every tile within range is marked, including loaded ones; data is cleared so LoadTile
        // must refetch.
        foreach (TileInfo ti in tiles.Values) {
            if (RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > GetLoadDistance() + tileHalf * 2) continue;
            ti.reloadRequested = true;
            ti.data = null;
            ti.nextTry = 0f;
            queued.Add(ti);
            requested++;
        }
        queued.Sort((a, b) => {
            double da = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, a.lat, a.lon);
            double db = RENMETO.Core.CoordinateConverter.HaversineDist(centerLat, centerLon, b.lat, b.lon);
            return da.CompareTo(db);
        });
        int immediate = 0;
        foreach (TileInfo ti in queued) {
            queuedTiles.Add(ti.id);
            if (immediate < ImmediateTileCount) { pendingTiles.Enqueue(ti); immediate++; }
            else prefetchTiles.Enqueue(ti);
        }
        // Restart the staggered starter if it had exited with empty queues.
        if (pendingRoutine == null && pendingTiles.Count > 0)
            pendingRoutine = StartCoroutine(StartTilesStaggered());
        Debug.Log("[RENMETO] reload queued " + requested + " tiles immediate=" + immediate);
        ScreenMessages.PostScreenMessage("[RENMETO] Reloading " + requested + " tiles", 4f, ScreenMessageStyle.UPPER_LEFT);
    }

    void OnDestroy() {
        OverpassClient.CancelRequests();
        // CancelRequests runs before cleanup so no fetch finishes into destroyed tiles.
        try { GameEvents.onFloatingOriginShift.Remove(OnFloatingOriginShift); } catch { }
        CleanupAll();
    }
}

}
