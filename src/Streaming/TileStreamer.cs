/*
 * Streams a square grid of ground tiles around a centre latitude and longitude. Each tile's
 * feature data is taken from TileCache or fetched through OverpassClient, built into meshes under
 * a root GameObject placed on the home body's surface, and destroyed once the centre moves far
 * enough away. SetCenter and Update call UpdateStreaming, which creates TileInfo entries keyed by
 * tile id and fills an immediate queue and a prefetch queue; StartTilesStaggered drains them under
 * a concurrency limit through LoadQueuedTile, LoadTile and BuildTileMesh. Update also re-anchors
 * roots after origin shifts and runs UpdateLod, whose queue ProcessLodRebuildQueue rebuilds one
 * tile at a time. A static id set lets each building be live in only one tile at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using RENMETO.Core;
using RENMETO.Data;
using RENMETO.Generation;

namespace RENMETO.Streaming
{
    /// <summary>
    /// Unity calls Awake to create the materials and subscribe to floating origin shifts, Update
    /// for all periodic work, and OnDestroy to unsubscribe and tear everything down. Update does
    /// nothing until SetCenter has supplied a centre and while streaming is disabled.
    /// </summary>
    public class TileStreamer : MonoBehaviour
    {
        /// <summary>
        /// Every known tile keyed by its TileCache id, including tiles that are only queued,
        /// loading or waiting for a retry. Entries are removed only by UnloadTile,
        /// SetEnabled(false) and CleanupAll. Coroutines that hold a TileInfo check that the map
        /// still points at that same object before acting on it.
        /// </summary>
        private Dictionary<string, TileInfo> tiles = new Dictionary<string, TileInfo>();
        /// <summary>
        /// Half the edge of a tile in metres, so tiles are 2000 m squares. It also sets the grid
        /// step, the load and unload distances and the abort margins used while building.
        /// </summary>
        private float tileHalf = 1000f;
        /// <summary>
        /// Starts at -1 so the first Update always calls UpdateStreaming; afterwards a change in
        /// GetTileCount triggers a fresh pass.
        /// </summary>
        private int lastTileCount = -1;
        /// <summary>
        /// Set by OnFloatingOriginShift; Update then re-anchors every root on its next frame
        /// instead of waiting for the 0.75 s refresh.
        /// </summary>
        private bool anchorsDirty = true;
        private float lastAnchorUpdate = -999f;
        /// <summary>
        /// Holds -1 when the named layer does not exist; every place that applies the layer skips a
        /// negative value.
        /// </summary>
        private int aeroFxIgnoreLayer = -1;
        /// <summary>
        /// Tiles to start loading now. StartTilesStaggered dequeues from here under the
        /// MaxConcurrentLoads limit.
        /// </summary>
        private Queue<TileInfo> pendingTiles = new Queue<TileInfo>();
        /// <summary>
        /// Tiles beyond the first ImmediateTileCount of a pass. They move into pendingTiles in
        /// batches only when nothing else is pending or loading.
        /// </summary>
        private Queue<TileInfo> prefetchTiles = new Queue<TileInfo>();
        /// <summary>
        /// Ids currently in either queue, so repeated UpdateStreaming passes don't enqueue a tile
        /// twice. StartTilesStaggered removes an id as it dequeues it.
        /// </summary>
        private HashSet<string> queuedTiles = new HashSet<string>();
        private float lastQueueLog = -999f;
        private bool streamingEnabled = true;
        /// <summary>
        /// Selection cap for near-tier tiles, applied through GetMaxPerTile before the overlap
        /// filter.
        /// </summary>
        private const int MaxBuildingsPerTile = 2200;
        /// <summary>
        /// In a near tier tile only the first this-many buildings, by position in the filtered
        /// list, are built with detail.
        /// </summary>
        private const int DetailedBuildingsPerTile = 400;
        private const int MidBuildingsPerTile = 900;
        /// <summary>
        /// At most this many parking lots are built per near-tier tile.
        /// </summary>
        private const int MaxParkingLotsPerTile = 250;
        /// <summary>
        /// Lower tier means more detail. TileInfo.lodTier uses -1 for a tile that has never been
        /// built.
        /// </summary>
        private const int LODNear = 0;
        private const int LODMid = 1;
        private const int LODFar = 2;
        /// <summary>
        /// Realtime of the last UpdateLod tick; Update sets it to 0 to force an immediate tick
        /// after a settings change.
        /// </summary>
        private float lastLodUpdate = 0f;
        /// <summary>
        /// Tiles waiting for a tier rebuild, nearest first at the time they were enqueued.
        /// lodQueuedIds mirrors the ids so UpdateLod doesn't queue a tile twice.
        /// </summary>
        private Queue<TileInfo> lodRebuildQueue = new Queue<TileInfo>();
        private HashSet<string> lodQueuedIds = new HashSet<string>();
        /// <summary>
        /// Realtime at which the last LOD rebuild began; ProcessLodRebuildQueue waits until
        /// LodRebuildInterval has passed since then.
        /// </summary>
        private float lastLodRebuildStart = -999f;
        /// <summary>
        /// Static, so it is shared by every TileStreamer instance. A building id in this set is
        /// live in exactly one tile, and that tile's liveIds list records it so ReleaseTileIds can
        /// hand it back.
        /// </summary>
        private static HashSet<long> liveBuildingIds = new HashSet<long>();
        /// <summary>
        /// Snapshot of the LOD settings; Update compares it with the live values each frame to
        /// detect a change.
        /// </summary>
        private bool prevLodEnabled = true;
        private float prevLodStartDistance = 2500f;

        /// <summary>
        /// Fails when the id is already live anywhere, including in the same tile, which is how
        /// BuildTileMesh skips buildings another tile already shows. A null owner claims the id
        /// globally without recording it in any tile list, so ReleaseTileIds never frees it.
        /// </summary>
        private static bool ClaimBuildingId(TileInfo owner, long id)
        {
            if (liveBuildingIds.Contains(id)) return false;
            liveBuildingIds.Add(id);
            if (owner != null) owner.liveIds.Add(id);
            return true;
        }

        /// <summary>
        /// Must run before a tile's root is hidden or destroyed, otherwise its buildings would stay
        /// claimed and no other tile could build them. Null input is ignored.
        /// </summary>
        private static void ReleaseTileIds(TileInfo ti)
        {
            if (ti == null || ti.liveIds == null) return;
            foreach (long id in ti.liveIds) liveBuildingIds.Remove(id);
            ti.liveIds.Clear();
        }
        /// <summary>
        /// Created in Awake and destroyed in CleanupAll. farMat and midMat go to
        /// BuildingMeshBuilder; roadMat serves both roads and parking lots.
        /// </summary>
        private Material farMat, midMat, roadMat;

        /// <summary>
        /// The single StartTilesStaggered coroutine; null means no loader is running, and
        /// UpdateStreaming, ReloadLoadedTiles and Update start one only then.
        /// </summary>
        private Coroutine pendingRoutine = null;
        /// <summary>
        /// Number of LoadQueuedTile coroutines in flight, compared with
        /// DifficultySettings.MaxConcurrentLoads. SetEnabled(false) zeroes it while those
        /// coroutines keep running, so their decrements are clamped at zero.
        /// </summary>
        private int activeTileLoads = 0;

        /// <summary>
        /// Null when ProcessLodRebuildQueue is not running; the coroutine clears it when its queue
        /// empties.
        /// </summary>
        private Coroutine lodRebuildRoutine = null;

        // Tile LOD rebuilds are throttled and prioritized by distance so tiles
        // don't all disappear at once while their detail level changes.
        private const float LodRebuildInterval = 0.18f;
        /// <summary>
        /// Worked thresholds for this margin are traced in GetLodTierWithHysteresis.
        /// </summary>
        private const float LodHysteresis = 0.08f; // 8% hysteresis

        // Forces an immediate LOD tick after the LOD settings change.
        private bool lodEnabledDirty = false;

        // Predictive tile loading: track player's recent path to predict where they're going.
        // Loads the tile at their predicted position so the world is always ahead.
        private const int ImmediateTileCount = 25;
        /// <summary>
        /// Number of prefetch tiles promoted to the immediate queue each time the loader goes idle.
        /// </summary>
        private const int PrefetchBatchSize = 5;
        /// <summary>
        /// Centre and time recorded on the previous UpdateStreaming call; the -999 start makes the
        /// first call skip extrapolation because the time gap falls outside 0.5 to 30 s.
        /// </summary>
        private double lastLeadLat = 0.0;
        private double lastLeadLon = 0.0;
        private float lastLeadTime = -999f;

        /// <summary>
        /// Mutable state of one tile shared by the loader, the LOD rebuild and Update. The loading
        /// and rebuilding flags are the only guards against two coroutines working on the same
        /// tile.
        /// </summary>
        private class TileInfo
        {
            /// <summary>
            /// Produced by TileCache.TileId from the tile centre and the 2000 m edge; the same id
            /// keys tiles, the queues and the parsed cache.
            /// </summary>
            public string id;
            /// <summary>
            /// Centre of the tile in degrees, snapped to the grid by UpdateStreaming.
            /// </summary>
            public double lat;
            public double lon;
            /// <summary>
            /// In metres; passed to the fetch, the ownership tests, road clipping and the landmark
            /// query.
            /// </summary>
            public double halfSize;
            /// <summary>
            /// Null while the tile is unbuilt, being rebuilt or after unload. A non-null root with
            /// reloadRequested false counts as loaded everywhere in this class.
            /// </summary>
            public GameObject root;
            /// <summary>
            /// Set for the whole of LoadTile and cleared on every one of its exit paths; queued
            /// copies of a loading tile are skipped.
            /// </summary>
            public bool loading;
            public float loadedTime;
            /// <summary>
            /// Kept after the build so a LOD rebuild can rebuild from it without fetching.
            /// ReloadLoadedTiles sets it to null, which also keeps LOD rebuilds away from the tile
            /// until the reload finishes.
            /// </summary>
            public ParsedTile data;
            /// <summary>
            /// 2.5 half sizes wide and 2000 m tall, centred on the root. RefreshTileAnchors moves
            /// its centre with the root.
            /// </summary>
            public Bounds bounds;
            public Vector3d centerWorld;
            /// <summary>
            /// Realtime before which UpdateStreaming and LoadQueuedTile won't queue the tile. The
            /// backoffs used are 10 s for empty data or a failed tangent frame, 15 s when the
            /// player moved away, and 30 s when nothing was built.
            /// </summary>
            public float nextTry = 0f;
            /// <summary>
            /// Makes LoadTile bypass and drop the parsed cache and keep the old root visible until
            /// a replacement exists. LoadTile clears it only when it reaches its end without
            /// restoring an old root.
            /// </summary>
            public bool reloadRequested = false;
            // Raw payload held until the tile is built, then written to the disk
            // cache off the main thread.
            public string pendingCacheJson;
            // Rebuild state so re-entrance never races, and the LOD tier that was
            // actually built so hysteresis makes sense.
            public bool rebuilding;
            /// <summary>
            /// BuildTileMesh uses this tier when it is 0 or more and otherwise computes one with
            /// GetLodTier, then stores the tier it actually built.
            /// </summary>
            public int lodTier = -1;

            // Building ids currently live inside this tile's root. The streamer
            // tracks a global set and skips any id already claimed by another tile.
            public List<long> liveIds = new List<long>();
        }
        /// <summary>
        /// Meshes that share a material and will become one combined mesh. The 60000 vertex limit
        /// in CombineTileMeshes keeps each batch below the 65535 vertices that a Mesh with Unity's
        /// default 16-bit index buffer can address.
        /// </summary>
        private class MeshBatch
        {
            public Material material;
            public List<CombineInstance> items = new List<CombineInstance>();
            /// <summary>
            /// Running total checked before each add; a mesh that would pass 60000 opens a new
            /// batch.
            /// </summary>
            public int vertices;
            /// <summary>
            /// These defaults are overwritten by the first renderer of a new batch; later renderers
            /// can only turn them on, so a batch casts or receives shadows if any of its sources
            /// did.
            /// </summary>
            public bool castShadows = true;
            public bool receiveShadows = true;
        }

        /// <summary>
        /// Resolves the runway spawn point once and caches its world position and
        /// latitude/longitude for the runway filters.
        /// </summary>
        public static bool PrimeRunwayBounds()
        {
            // Once primed, never re-prime.
            if (runwayWorldReady) return true;
            // Every lookup is made by reflection and returns false as soon as a method or result
            // is missing. An exception, including a null PSystemSetup.Instance, is swallowed into
            // the same false, so a caller can simply try again later.
            try
            {
                object sys = PSystemSetup.Instance;
                // Requires an overload that takes exactly one string parameter.
                System.Reflection.MethodInfo getFacility = sys.GetType().GetMethod("GetSpaceCenterFacility", new Type[] { typeof(string) });
                if (getFacility == null) return false;
                object sc = getFacility.Invoke(sys, new object[] { "Runway" });
                if (sc == null) return false;

                System.Reflection.MethodInfo getSpawn = sc.GetType().GetMethod("GetSpawnPoint", new Type[] { typeof(string) });
                if (getSpawn == null) return false;
                object spawn = getSpawn.Invoke(sc, new object[] { "Runway" });
                if (spawn == null) return false;

                System.Reflection.MethodInfo getXform = spawn.GetType().GetMethod("GetSpawnPointTransform");
                // A missing method or a result that is not a Transform both leave xform null and
                // end the attempt.
                Transform xform = getXform != null ? getXform.Invoke(spawn, null) as Transform : null;
                if (xform == null) return false;

                // Cache world position, convert to lat/lon once, mark ready.
                runwayWorld = xform.position;
                // The latitude and longitude are filled only when the home body is found, but the
                // cached position is marked ready either way.
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (home != null)
                {
                    runwayLat = home.GetLatitude(runwayWorld);
                    runwayLon = home.GetLongitude(runwayWorld);
                }
                runwayWorldReady = true;
                return true;
            }
            catch
            {
            }

            return false;
        }

        // Cached runway position, set once in PrimeRunwayBounds.
        private static Vector3d runwayWorld;
        private static double runwayLat;
        private static double runwayLon;
        /// <summary>
        /// Gate for the first loop in IsOnKscRunway; until it is set only the fixed fallback centre
        /// is checked.
        /// </summary>
        private static bool runwayWorldReady = false;

        /// <summary>
        /// Builds the three Standard-shader materials, hands them to SharedMats, and makes sure a
        /// TextureLoadQueue component exists on this object.
        /// </summary>
        private void Awake()
        {
            farMat = new Material(Shader.Find("Standard"));
            farMat.color = new Color(0.8f, 0.78f, 0.74f);
            // HasProperty guards the gloss setting in case Shader.Find returned a shader without
            // that property.
            if (farMat.HasProperty("_Glossiness")) farMat.SetFloat("_Glossiness", 0.15f);
            midMat = new Material(Shader.Find("Standard"));
            midMat.color = Color.white;
            roadMat = new Material(Shader.Find("Standard"));
            roadMat.color = new Color(0.2f, 0.2f, 0.21f);
            if (roadMat.HasProperty("_Glossiness")) roadMat.SetFloat("_Glossiness", 0.05f);
            // Returns -1 when no layer has this name.
            aeroFxIgnoreLayer = LayerMask.NameToLayer("AeroFXIgnore");
            RENMETO.Generation.SharedMats.Init(farMat, midMat);
            RENMETO.Generation.SharedMats.QueueExternalRoad(roadMat);
            if (GetComponent<TextureLoadQueue>() == null) gameObject.AddComponent<TextureLoadQueue>();
            // Wrapped so that a failure to subscribe does not abort the rest of Awake.
            try { GameEvents.onFloatingOriginShift.Add(OnFloatingOriginShift); } catch (Exception) { }
        }

        // Last centre passed to SetCenter, used to drop repeated calls with nearly the same position.
        private double lastCenterLat = 0;
        private double lastCenterLon = 0;
        /// <summary>
        /// Realtime of the last accepted SetCenter call; the -999 start never blocks the first
        /// call.
        /// </summary>
        private float lastStreamingCall = -999f;

        /// <summary>
        /// Accepts a new centre and streams around it at once. Example: a call 250 m from the last
        /// accepted centre two seconds later is dropped, while one 350 m away, or any call five
        /// seconds later, is accepted. The distance is measured from the last accepted centre, so
        /// slow drift builds up until it passes 300 m. The first call always passes because
        /// hasCenter is still false.
        /// </summary>
        public void SetCenter(double lat, double lon)
        {
            if (!streamingEnabled) return;

            // Ignore calls within 300 m of the last centre for 5 seconds.
            if (hasCenter)
            {
                double movedMeters = CoordinateConverter.HaversineDist(
                    this.lastCenterLat, this.lastCenterLon, lat, lon);
                if (movedMeters < 300.0 && (Time.realtimeSinceStartup - lastStreamingCall) < 5f)
                    return;
            }
            this.lastCenterLat = lat;
            this.lastCenterLon = lon;
            lastStreamingCall = Time.realtimeSinceStartup;

            centerLat = lat; centerLon = lon; hasCenter = true;
            // Runs synchronously, so a new centre queues its tiles in the same frame.
            UpdateStreaming();
        }

        /// <summary>
        /// Disabling cancels fetches, stops both coroutines, empties every queue and unloads every
        /// tile. Because that also clears hasCenter, enabling again after a disable streams nothing
        /// until the next SetCenter.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (streamingEnabled == enabled) return;
            streamingEnabled = enabled;
            if (enabled)
            {
                if (hasCenter) UpdateStreaming();
                return;
            }
            // Cancels in-flight fetches first so LoadTile coroutines waiting on them can finish.
            OverpassClient.CancelRequests();
            // Stop the streaming and LOD coroutines and clear their refs so
            // re-enable can restart them cleanly.
            if (pendingRoutine != null) StopCoroutine(pendingRoutine);
            if (lodRebuildRoutine != null) StopCoroutine(lodRebuildRoutine);
            pendingRoutine = null;
            lodRebuildRoutine = null;
            pendingTiles.Clear();
            prefetchTiles.Clear();
            queuedTiles.Clear();
            lodRebuildQueue.Clear();
            lodQueuedIds.Clear();
            // LoadQueuedTile coroutines already running are not stopped here; they still decrement
            // the counter, which is why LoadQueuedTile clamps it at zero.
            activeTileLoads = 0;
            // Iterates a copy of the keys because UnloadTile removes entries from tiles.
            foreach (string id in new List<string>(tiles.Keys)) UnloadTile(id);
            tiles.Clear();
            hasCenter = false;
        }

        private bool hasCenter = false;
        private double centerLat, centerLon;

        /// <summary>
        /// Each frame this re-anchors roots when needed, restreams on a tile count change, reacts
        /// to LOD setting changes and runs the LOD tick. Every 30th frame it also restreams and
        /// unloads the farthest out-of-range tiles.
        /// </summary>
        private void Update()
        {
            if (!hasCenter || !streamingEnabled) return;

            // Re-anchors at least every 0.75 s even without an origin shift.
            if (anchorsDirty || (Time.realtimeSinceStartup - lastAnchorUpdate) > 0.75f)
            {
                RefreshTileAnchors();
                anchorsDirty = false;
                lastAnchorUpdate = Time.realtimeSinceStartup;
            }

            // The count depends on DifficultySettings.TileCount and the world scale, so a change
            // to either restreams at once.
            int currentTileCount = GetTileCount();
            if (lastTileCount < 0 || currentTileCount != lastTileCount)
            {
                lastTileCount = currentTileCount;
                UpdateStreaming();
            }

            // React to LOD setting changes immediately.
            bool liveLod = DifficultySettings.LODEnabled;
            float liveLodDist = DifficultySettings.LODStartDistance;
            // Differences of 0.5 or less in the start distance are ignored so float noise doesn't
            // count as a change.
            if (liveLod != prevLodEnabled || Math.Abs(liveLodDist - prevLodStartDistance) > 0.5f)
            {
                bool wasEnabled = prevLodEnabled;
                prevLodEnabled = liveLod;
                prevLodStartDistance = liveLodDist;
                lodEnabledDirty = true;
                // Together with lodEnabledDirty this makes the LOD tick below run in this same
                // frame.
                lastLodUpdate = 0f; // force immediate LOD tick

                // Persist the changed settings.
                try
                {
                    // The current game and its parameters may be missing; the whole save is best
                    // effort and errors are swallowed.
                    if (HighLogic.CurrentGame != null)
                    {
                        DifficultySettings ds = HighLogic.CurrentGame
                            .Parameters.CustomParams<DifficultySettings>();
                        if (ds != null)
                        {
                            DifficultySettingsFile.Save(
                                ds.tileCount, ds.lodEnabled,
                                ds.lodStartDistance, ds.maxConcurrentLoads);
                        }
                    }
                }
                catch { }

                // When LOD just got disabled, rebuild any reduced-tier tiles back to
                // near so we don't leave distant features undetailed forever.
                if (!liveLod && wasEnabled)
                {
                    // The pending tier queue is replaced rather than extended. With LOD off
                    // GetLodTierWithHysteresis returns LODNear, so ProcessLodRebuildQueue rebuilds
                    // every queued tile to near.
                    lodRebuildQueue.Clear();
                    lodQueuedIds.Clear();
                    List<TileInfo> drainList = new List<TileInfo>();
                    foreach (TileInfo ti in tiles.Values)
                    {
                        // Unbuilt, busy or data-less tiles are left out; LoadTile and UpdateLod
                        // handle them once they are settled.
                        if (ti.root == null || ti.loading || ti.rebuilding) continue;
                        if (ti.data == null) continue;
                        if (ti.lodTier == LODNear) continue;
                        drainList.Add(ti);
                    }
                    // Nearest tiles first, so detail returns around the player before it does at
                    // the edges.
                    drainList.Sort(delegate(TileInfo a, TileInfo b)
                    {
                        double da = CoordinateConverter.HaversineDist(centerLat, centerLon, a.lat, a.lon);
                        double db = CoordinateConverter.HaversineDist(centerLat, centerLon, b.lat, b.lon);
                        return da.CompareTo(db);
                    });
                    foreach (TileInfo ti in drainList)
                    {
                        lodRebuildQueue.Enqueue(ti);
                        lodQueuedIds.Add(ti.id);
                    }
                    // A running rebuild coroutine picks up the refilled queue by itself, so a new
                    // one is started only when none exists.
                    if (lodRebuildRoutine == null && lodRebuildQueue.Count > 0)
                        lodRebuildRoutine = StartCoroutine(ProcessLodRebuildQueue());
                }
            }

            // The LOD tick runs every 0.6 s, or at once when a settings change marked it dirty.
            if (Time.realtimeSinceStartup - lastLodUpdate > 0.6f || lodEnabledDirty)
            {
                lastLodUpdate = Time.realtimeSinceStartup;
                lodEnabledDirty = false;
                UpdateLod();
            }

            // Everything below runs on every 30th frame only.
            if (Time.frameCount % 30 != 0) return;
            // Restreaming waits while a loader runs, since the loader's queue would otherwise be
            // reshuffled every time.
            if (pendingRoutine == null) UpdateStreaming();
            // Example: a tile count of 5 gives a grid of 2, a load distance of 6000 m and an
            // unload distance of 6000 × 1.25 + 2000 = 9500 m.
            double unloadDist = GetLoadDistance() * 1.25 + tileHalf * 2;
            List<KeyValuePair<string, double>> unloading = new List<KeyValuePair<string, double>>();
            foreach (KeyValuePair<string, TileInfo> kv in tiles)
            {
                // Entries without a root and tiles still loading are never unloaded here.
                if (kv.Value.root == null || kv.Value.loading) continue;
                double d = CoordinateConverter.HaversineDist(centerLat, centerLon, kv.Value.lat, kv.Value.lon);
                if (d > unloadDist) unloading.Add(new KeyValuePair<string, double>(kv.Key, d));
            }
            // Farthest first, so the cap below removes the most distant tiles first.
            unloading.Sort(delegate(KeyValuePair<string, double> x, KeyValuePair<string, double> y)
            {
                return y.Value.CompareTo(x.Value);
            });

            int tileGrid = GetTileGrid();
            // The grid plus one extra ring each way: a grid of 2 gives 7 × 7 = 49. Holding more
            // tiles than that raises the per-check unload cap from 8 to 12.
            int normalTileCount = (tileGrid * 2 + 3) * (tileGrid * 2 + 3);
            int maxUnloadsPerCheck = tiles.Count > normalTileCount ? 12 : 8;
            int removed = 0;
            foreach (KeyValuePair<string, double> kv2 in unloading)
            {
                // With a cap of 8 the first eight entries, the eight farthest tiles, are unloaded
                // and the rest wait 30 frames.
                if (removed++ >= maxUnloadsPerCheck) break;
                UnloadTile(kv2.Key);
            }
        }

        /// <summary>
        /// Marks every root for re-anchoring on the next Update and clears CoordinateConverter's
        /// terrain cache so later lookups are recomputed after the shift; errors are swallowed.
        /// </summary>
        private void OnFloatingOriginShift(Vector3d offset, Vector3d velocity)
        {
            anchorsDirty = true;
            try { RENMETO.Core.CoordinateConverter.ClearTerrainCache(); } catch { }
        }

        /// <summary>
        /// Places each built root at its tile centre on the surface at altitude 0 and turns its
        /// local up to the outward surface direction, the same placement BuildTileMesh gives a new
        /// root. A failing tile is skipped.
        /// </summary>
        private void RefreshTileAnchors()
        {
            // Without a home body there is nothing to anchor to, so roots stay where they are.
            CelestialBody body = null;
            try { body = FlightGlobals.GetHomeBody(); } catch { }
            if (body == null) return;

            foreach (KeyValuePair<string, TileInfo> kv in tiles)
            {
                TileInfo ti = kv.Value;
                if (ti.root == null) continue;
                try
                {
                    Vector3d worldPos = body.GetWorldSurfacePosition(ti.lat, ti.lon, 0);
                    ti.centerWorld = worldPos;
                    Vector3 up = (worldPos - body.position).normalized;
                    ti.root.transform.position = new Vector3((float)worldPos.x, (float)worldPos.y, (float)worldPos.z);
                    ti.root.transform.rotation = Quaternion.FromToRotation(Vector3.up,
                        new Vector3((float)up.x, (float)up.y, (float)up.z));
                    // Keeps the bounds centred on the moved root; the size stays as set in
                    // BuildTileMesh.
                    ti.bounds.center = ti.root.transform.position;
                }
                catch { }
            }
        }

        // Prefer the active vessel position over the main camera position.
        private Vector3 GetCamPos()
        {
            // Returns the zero vector when neither source exists or either lookup throws.
            try
            {
                if (FlightGlobals.ActiveVessel != null)
                    return FlightGlobals.ActiveVessel.GetWorldPos3D().ToVector3();
                if (Camera.main != null)
                    return Camera.main.transform.position;
            }
            catch { }
            return Vector3.zero;
        }

        /// <summary>
        /// Example: a TileCount of 5 at world scale 1 gives 5. The result is always between 1 and
        /// 35.
        /// </summary>
        private int GetTileCount()
            => Mathf.Clamp(Mathf.RoundToInt(DifficultySettings.TileCount * (float)CoordinateConverter.WorldScale), 1, 35);

        /// <summary>
        /// The grid radius plus one tile: a grid of 2 gives (2 + 1) × 2000 = 6000 m.
        /// </summary>
        private float GetLoadDistance()
            => (GetTileGrid() + 1) * tileHalf * 2;

        /// <summary>
        /// Rings around the centre tile: a count of 5 gives 2, a 5 × 5 grid; 1 gives 0, a single
        /// tile; 6 rounds down to 2; 35 gives 17.
        /// </summary>
        private int GetTileGrid()
            => Mathf.Clamp((GetTileCount() - 1) / 2, 0, 17);

        /// <summary>
        /// Near and any other value give 2200, mid gives 900, far gives 350.
        /// </summary>
        private int GetMaxPerTile(int lodTier)
            => lodTier == LODMid ? MidBuildingsPerTile : (lodTier == LODFar ? 350 : MaxBuildingsPerTile);

        // Only rebuilds the tiles whose LOD tier actually crossed a transition boundary:
        // compute each tile's target tier and enqueue the few that need to change into
        // the rate-limited, prioritized lodRebuildQueue.
        private void UpdateLod()
        {
            // Only built tiles that are idle, have data and are not already queued are checked
            // against their hysteresis tier.
            List<TileInfo> candidates = new List<TileInfo>();
            foreach (KeyValuePair<string, TileInfo> kv in tiles)
            {
                TileInfo ti = kv.Value;
                if (ti.root == null || ti.loading || ti.rebuilding || ti.data == null) continue;
                if (lodQueuedIds.Contains(ti.id)) continue;
                int desired = GetLodTierWithHysteresis(ti);
                if (desired != ti.lodTier) candidates.Add(ti);
            }
            // Nothing crossed a boundary, so no rebuild coroutine is started.
            if (candidates.Count == 0) return;

            // Nearest first; tiles past the cap stay unqueued and are checked again on the next
            // tick 0.6 s later.
            candidates.Sort(delegate(TileInfo a, TileInfo b)
            {
                double da = CoordinateConverter.HaversineDist(centerLat, centerLon, a.lat, a.lon);
                double db = CoordinateConverter.HaversineDist(centerLat, centerLon, b.lat, b.lon);
                return da.CompareTo(db);
            });

            // Enqueue a few per LOD tick so a big camera move can't pile up
            // dozens of rebuilds at once.
            int drainCap = Math.Min(candidates.Count, 5);
            for (int i = 0; i < drainCap; i++)
            {
                lodRebuildQueue.Enqueue(candidates[i]);
                lodQueuedIds.Add(candidates[i].id);
            }
            // Starts the rebuild coroutine only when none is running; a running one finds the new
            // entries on its own.
            if (lodRebuildRoutine == null)
                lodRebuildRoutine = StartCoroutine(ProcessLodRebuildQueue());
        }

        /// <summary>
        /// Plain thresholds without hysteresis. Example with a start distance of 2500 m: near below
        /// 2500 m, mid below 6250 m, far beyond.
        /// </summary>
        private int GetLodTier(TileInfo ti)
        {
            if (!DifficultySettings.LODEnabled) return LODNear;
            double d = CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
            float ld = DifficultySettings.LODStartDistance;
            // Distances are great-circle metres from the current centre to the tile centre.
            if (d < ld) return LODNear;
            if (d < ld * 2.5f) return LODMid;
            return LODFar;
        }

        // Hysteresis: a tile moves to a more detailed tier only below threshold * 0.92
        // and to a less detailed tier only above threshold * 1.08.
        private int GetLodTierWithHysteresis(TileInfo ti)
        {
            if (!DifficultySettings.LODEnabled) return LODNear;
            double d = CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
            float ld = DifficultySettings.LODStartDistance;
            // Example with a start distance of 2500 m: a near tile stays near up to 2700 m and
            // stays out of far up to 6750 m; a mid tile returns to near only below 2300 m; a far
            // tile returns to mid below 5750 m and to near below 2300 m.
            if (ti.lodTier == LODNear)
            {
                if (d < ld * (1f + LodHysteresis)) return LODNear;
                if (d < ld * 2.5f * (1f + LodHysteresis)) return LODMid;
                return LODFar;
            }
            if (ti.lodTier == LODMid)
            {
                if (d < ld * (1f - LodHysteresis)) return LODNear;
                if (d < ld * 2.5f * (1f + LodHysteresis)) return LODMid;
                return LODFar;
            }
            if (ti.lodTier == LODFar)
            {
                if (d < ld * (1f - LodHysteresis)) return LODNear;
                if (d < ld * 2.5f * (1f - LodHysteresis)) return LODMid;
                return LODFar;
            }
            // Tiles never built, with tier -1, fall back to the plain thresholds.
            return GetLodTier(ti);
        }

        // Rebuilds ONE tile at a time with a minimum gap between rebuilds. Priority
        // ordering is handled at enqueue sites (closest first).
        private IEnumerator ProcessLodRebuildQueue()
        {
            // Runs while the queue is non-empty and clears its own reference when done; UpdateLod
            // and Update start it again when needed.
            while (lodRebuildQueue.Count > 0)
            {
                // Example: a rebuild that started 0.05 s ago leaves a wait of 0.18 − 0.05 = 0.13
                // s.
                float waitGap = LodRebuildInterval - (Time.realtimeSinceStartup - lastLodRebuildStart);
                if (waitGap > 0f) yield return new WaitForSeconds(waitGap);
                TileInfo ti = lodRebuildQueue.Dequeue();
                lodQueuedIds.Remove(ti.id);
                // The tile may have been unloaded, started loading or lost its data while it
                // waited in the queue.
                if (ti == null || ti.loading || ti.rebuilding || ti.data == null || ti.root == null) continue;

                // The distance may have changed since enqueueing, so the tier is recomputed and an
                // already matching tile is skipped without using up the gap.
                int desired = GetLodTierWithHysteresis(ti);
                if (desired == ti.lodTier) continue;

                lastLodRebuildStart = Time.realtimeSinceStartup;
                // Waiting for the rebuild to finish is what keeps at most one LOD rebuild running
                // at a time.
                yield return StartCoroutine(RebuildTileForLod(ti, desired));
                // Let a full frame render between rebuilds.
                yield return null;
            }
            // Cleared so UpdateLod and Update can start a new run.
            lodRebuildRoutine = null;
        }

        /// <summary>
        /// Swaps a tile to another tier: the old root is hidden rather than destroyed,
        /// BuildTileMesh builds a fresh root into ti.root, and the old root is either restored or
        /// destroyed afterwards.
        /// </summary>
        private IEnumerator RebuildTileForLod(TileInfo ti, int desired)
        {
            // A tile that is busy or has no data is left unchanged.
            if (ti == null || ti.rebuilding || ti.loading || ti.data == null) yield break;
            // Marks the tile busy so UpdateLod and the loader skip it until the swap is done.
            ti.rebuilding = true;

            GameObject oldRoot = ti.root;
            bool oldRootWasActive = oldRoot != null && oldRoot.activeSelf;
            int oldTier = ti.lodTier;
            // Release any global ownership held by this tile before rebuild.
            List<long> stashedIds = new List<long>(ti.liveIds);
            // Releasing first lets BuildTileMesh claim this tile's own buildings again.
            ReleaseTileIds(ti);
            // Hidden rather than destroyed so it can be put back if the rebuild fails.
            if (oldRoot != null) oldRoot.SetActive(false);
            ti.root = null;
            // BuildTileMesh builds the stored tier whenever it is 0 or more.
            ti.lodTier = desired; // tell BuildTileMesh which tier to build

            yield return StartCoroutine(BuildTileMesh(ti));

            // A tile unloaded, or left behind by disabled streaming, during the rebuild is not
            // restored; its hidden old root is destroyed below.
            TileInfo current;
            // True only while streaming is on and the map still holds this same TileInfo.
            bool tracked = streamingEnabled && tiles.TryGetValue(ti.id, out current) && current == ti;
            // With no new root on a tile still tracked, the hidden root and its tier come back.
            if (ti.root == null && tracked)
            {
                // Rebuild yielded nothing - restore old state so tile still renders.
                ti.lodTier = oldTier;
                ti.root = oldRoot;
                if (oldRoot != null) oldRoot.SetActive(oldRootWasActive);
                // Each stashed id is claimed again; an id another tile claimed meanwhile is
                // refused and left out of this tile's list.
                foreach (long id in stashedIds) ClaimBuildingId(ti, id);
            }
            else
            {
                // Reached when a new root was built or the tile is no longer tracked; in both
                // cases the hidden old root is destroyed.
                if (oldRoot != null) DestroyRoot(oldRoot);
            }

            // Cleared last, after ti.root and ti.lodTier are final.
            ti.rebuilding = false;
        }

        /// <summary>
        /// Builds the grid of tile centres around the snapped centre, creates missing entries,
        /// reorders everything already queued around a predicted lead point, then queues the tiles
        /// that need a load and starts the loader.
        /// </summary>
        private void UpdateStreaming()
        {
            float loadDist = GetLoadDistance();
            int tileGrid = GetTileGrid();
            // Tile size in degrees: latitude from metres-per-degree, longitude scaled
            // for the centre latitude.
            double tileSizeMeters = tileHalf * 2.0;
            // Latitude step per tile in degrees, fixed for the whole body.
            double tileDeg = tileSizeMeters / CoordinateConverter.LatitudeMetersPerDegree;
            // The longitude step depends on the current centre latitude, so the longitude grid and
            // the resulting ids shift when the centre moves north or south.
            double tileDegLon = tileSizeMeters / CoordinateConverter.LongitudeMetersPerDegree(centerLat);
            // Snaps the centre to the middle of its grid cell: a centre at 3.4 steps floors to 3
            // and gives a base at 3.5 steps.
            double baseLat = (Math.Floor(centerLat / tileDeg) + 0.5) * tileDeg;
            double baseLon = (Math.Floor(centerLon / tileDegLon) + 0.5) * tileDegLon;
            List<TileInfo> newTiles = new List<TileInfo>();
            // Visits (2 × grid + 1)² cells; a grid of 2 visits 25.
            for (int io = -tileGrid; io <= tileGrid; io++)
            for (int jo = -tileGrid; jo <= tileGrid; jo++)
            {
                double lat = baseLat + io * tileDeg, lon = baseLon + jo * tileDegLon;
                // Wraps longitude back into −180..180 after stepping across the antimeridian.
                if (lon > 180) lon -= 360; if (lon < -180) lon += 360;
                // Cells past a pole are skipped.
                if (lat > 90 || lat < -90) continue;
                string id = TileCache.TileId(lat, lon, tileHalf * 2);
                TileInfo ti;
                // Entries are created before any load and stay in the map until unloaded.
                if (!tiles.TryGetValue(id, out ti))
                {
                    ti = new TileInfo();
                    ti.id = id; ti.lat = lat; ti.lon = lon; ti.halfSize = tileHalf;
                    tiles[id] = ti;
                }
                // Queues a tile that is unbuilt or marked for reload, provided it is not loading,
                // not queued already and its retry time has passed.
                if (ti.root == null || ti.reloadRequested)
                {
                    if (!ti.loading && !queuedTiles.Contains(id) && ti.nextTry <= Time.realtimeSinceStartup)
                    {
                        queuedTiles.Add(id);
                        newTiles.Add(ti);
                    }
                }
            }

            // Predictive loading: extrapolate the player's recent path so we're
            // already loading tiles at the spot they'll be at in a few seconds,
            // rather than just the tile they're currently standing on.
            double leadLat = centerLat;
            // Without a usable time gap the lead point stays at the centre.
            double leadLon = centerLon;
            try
            {
                // The gap is measured from the previous call, whose values are overwritten on
                // every call, so calls less than 0.5 s apart never extrapolate.
                float dt = Time.realtimeSinceStartup - lastLeadTime;
                if (dt > 0.5f && dt < 30f)
                {
                    // Degrees per second. Example: 0.001 degrees of latitude gained in 2 s is
                    // 0.0005 per second, leading by 0.002 degrees over four seconds.
                    double dLat = (centerLat - lastLeadLat) / dt;
                    double dLon = (centerLon - lastLeadLon) / dt;
                    // Lead by 4s at current speed (assumes smooth motion)
                    double leadSeconds = 4.0;
                    leadLat = centerLat + dLat * leadSeconds;
                    leadLon = centerLon + dLon * leadSeconds;
                    // Clamp to 4 km, keep direction.
                    double skewLat = leadLat - centerLat;
                    double skewLon = leadLon - centerLon;
                    double skewMeters = CoordinateConverter.HaversineDist(
                        centerLat, centerLon, leadLat, leadLon);
                    // Scaling both offsets by the same factor keeps the direction: a 6000 m lead
                    // gets factor 4000 / 6000 ≈ 0.67 and ends 4000 m out.
                    if (skewMeters > 4000)
                    {
                        double scale = 4000 / skewMeters;
                        leadLat = centerLat + skewLat * scale;
                        leadLon = centerLon + skewLon * scale;
                    }
                }
                lastLeadLat = centerLat;
                lastLeadLon = centerLon;
                lastLeadTime = Time.realtimeSinceStartup;
            }
            catch { }

            // Re-sort queued tiles by lead point, not center, so pending loads follow
            // the player's predicted path.
            ReprioritizeQueuedTiles(leadLat, leadLon, loadDist);

            newTiles.Sort(delegate(TileInfo x, TileInfo y)
            {
                // Squared degree distances give the sort order without HaversineDist.
                double dxDist = (x.lat - leadLat) * (x.lat - leadLat) + (x.lon - leadLon) * (x.lon - leadLon);
                double dyDist = (y.lat - leadLat) * (y.lat - leadLat) + (y.lon - leadLon) * (y.lon - leadLon);
                return dxDist.CompareTo(dyDist);
            });

            int immediateAdded = 0;
            // The first ImmediateTileCount new tiles go to the immediate queue and the rest to
            // prefetch. The cap counts only this call's tiles, so together with tiles kept by
            // ReprioritizeQueuedTiles the immediate queue can hold more.
            foreach (TileInfo ti in newTiles)
            {
                queuedTiles.Add(ti.id);
                if (immediateAdded < ImmediateTileCount)
                {
                    pendingTiles.Enqueue(ti);
                    immediateAdded++;
                }
                else
                {
                    prefetchTiles.Enqueue(ti);
                }
            }

            // Logged at most once every 5 s.
            if (newTiles.Count > 0 && Time.realtimeSinceStartup - lastQueueLog > 5f)
            {
                lastQueueLog = Time.realtimeSinceStartup;
                Debug.Log("[RENMETO] queued " + newTiles.Count + " tiles at " + centerLat.ToString("F4") +
                    "," + centerLon.ToString("F4") + " load=" + loadDist.ToString("F0") + "m immediate=" + immediateAdded);
            }

            // The loader is started only when none runs and there is something to start.
            if (pendingRoutine == null && pendingTiles.Count > 0)
                pendingRoutine = StartCoroutine(StartTilesStaggered());
        }

        /// <summary>
        /// Re-sort all queued tiles by the player's predicted path position.
        /// Also drops queued tiles that are already loaded, loading, replaced or
        /// beyond the load radius.
        /// </summary>
        private void ReprioritizeQueuedTiles(double leadLat, double leadLon, float loadDist)
        {
            // Snapshot all current queue entries (clear both queues).
            List<TileInfo> snapshot = new List<TileInfo>();
            // Drops repeated entries of the same tile that can build up in the queues.
            HashSet<string> seen = new HashSet<string>();
            while (pendingTiles.Count > 0) snapshot.Add(pendingTiles.Dequeue());
            while (prefetchTiles.Count > 0) snapshot.Add(prefetchTiles.Dequeue());
            // Rebuilt below from the tiles that survive the filter.
            queuedTiles.Clear();

            // Re-filter + re-sort by distance to the new lead point.
            List<TileInfo> keep = new List<TileInfo>();
            // One tile of margin beyond the load distance, the same limit StartTilesStaggered
            // applies.
            double maxDist = loadDist + tileHalf * 2;
            foreach (TileInfo ti in snapshot)
            {
                if (ti == null || !seen.Add(ti.id)) continue;
                TileInfo current;
                // An entry replaced or removed from the map since it was queued is dropped.
                if (!tiles.TryGetValue(ti.id, out current) || current != ti) continue;
                if (ti.loading) continue;
                // A built tile stays queued only if a reload was requested.
                if (ti.root != null && !ti.reloadRequested) continue;
                // Range is measured from the centre, while the ordering below uses the lead point.
                if (CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > maxDist) continue;
                keep.Add(ti);
            }
            keep.Sort(delegate(TileInfo x, TileInfo y)
            {
                double dxDist = (x.lat - leadLat) * (x.lat - leadLat)
                    + (x.lon - leadLon) * (x.lon - leadLon);
                double dyDist = (y.lat - leadLat) * (y.lat - leadLat)
                    + (y.lon - leadLon) * (y.lon - leadLon);
                return dxDist.CompareTo(dyDist);
            });

            // Same split as in UpdateStreaming: the nearest to the lead point go to the immediate
            // queue, the rest to prefetch.
            int immediateAdded = 0;
            foreach (TileInfo ti in keep)
            {
                queuedTiles.Add(ti.id);
                if (immediateAdded < ImmediateTileCount)
                {
                    pendingTiles.Enqueue(ti);
                    immediateAdded++;
                }
                else
                {
                    prefetchTiles.Enqueue(ti);
                }
            }
        }

        /// <summary>
        /// Process the immediate queue, then the prefetch queue in a small batch when
        /// the immediate queue is empty (keeps tiles ahead of the player warm).
        /// </summary>
        private IEnumerator StartTilesStaggered()
        {
            // Runs as long as anything is queued or loading, yielding once per frame, so a tile
            // finishing a load can still re-enqueue itself into this same run.
            while (pendingTiles.Count > 0 || prefetchTiles.Count > 0 || activeTileLoads > 0)
            {
                // Prefetch tiles are promoted only when the immediate queue is empty and no load
                // is running. Example: with 40 prefetch tiles, 5 move over at each such idle
                // point.
                if (pendingTiles.Count == 0 && activeTileLoads == 0 && prefetchTiles.Count > 0)
                {
                    int batch = Math.Min(PrefetchBatchSize, prefetchTiles.Count);
                    for (int i = 0; i < batch; i++)
                    {
                        pendingTiles.Enqueue(prefetchTiles.Dequeue());
                    }
                }

                // Starts loads until the concurrency limit is reached; the rest wait for the next
                // frame.
                while (pendingTiles.Count > 0 && activeTileLoads < DifficultySettings.MaxConcurrentLoads)
                {
                    TileInfo ti = pendingTiles.Dequeue();
                    // Removing the id here lets UpdateStreaming queue the tile again later if this
                    // entry gets skipped.
                    queuedTiles.Remove(ti.id);
                    TileInfo current;
                    // Stale, already built, already loading or out-of-range entries are dropped
                    // without using a load slot.
                    if (!tiles.TryGetValue(ti.id, out current) || current != ti) continue;
                    if (ti.root != null && !ti.reloadRequested) continue;
                    if (ti.loading) continue;
                    if (CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > GetLoadDistance() + tileHalf * 2)
                        continue;
                    activeTileLoads++;
                    // Not awaited: several loads run side by side and LoadQueuedTile frees the
                    // slot when its load ends.
                    StartCoroutine(LoadQueuedTile(ti));
                }
                yield return null;
            }
            // Cleared so that UpdateStreaming, Update or ReloadLoadedTiles can start a fresh
            // loader.
            pendingRoutine = null;
            if (pendingTiles.Count > 0)
                pendingRoutine = StartCoroutine(StartTilesStaggered());
        }

        /// <summary>
        /// Wraps LoadTile to free its concurrency slot and to give a reload that did not finish
        /// another immediate attempt.
        /// </summary>
        private IEnumerator LoadQueuedTile(TileInfo ti)
        {
            yield return StartCoroutine(LoadTile(ti));
            activeTileLoads--;
            // SetEnabled(false) resets the counter while loads keep running, so the decrement can
            // go below zero.
            if (activeTileLoads < 0) activeTileLoads = 0;
            // A tile whose load bailed out still has reloadRequested set. It goes straight back
            // into pendingTiles unless LoadTile set a backoff; then UpdateStreaming queues it
            // again once nextTry has passed.
            if (streamingEnabled && ti.reloadRequested && !ti.loading && tiles.ContainsKey(ti.id) && !queuedTiles.Contains(ti.id)
                && ti.nextTry <= Time.realtimeSinceStartup)
            {
                // Enqueued directly into pendingTiles; the running loader picks it up on its next
                // frame.
                queuedTiles.Add(ti.id);
                pendingTiles.Enqueue(ti);
            }
        }

        /// <summary>
        /// Load and build one tile. On a reload the old root stays until the new one
        /// is built and is restored if the rebuild produced nothing.
        /// </summary>
        private IEnumerator LoadTile(TileInfo ti)
        {
            // A tile already being loaded is left to the first load.
            if (ti.loading) yield break;
            ti.loading = true;
            float now = Time.realtimeSinceStartup;
            bool refresh = ti.reloadRequested;
            // Dropping the parsed entry means a later normal load won't bring the old data back.
            if (refresh) RENMETO.Data.TileCache.RemoveParsed(ti.id);

            ParsedTile parsed = null;
            // A parsed cache hit skips the fetch; the raw payload is staged only if the memory
            // cache still has it.
            if (!refresh && RENMETO.Data.TileCache.TryGetParsed(ti.id, out parsed))
            {
                ti.data = parsed;
                string raw;
                // Stage the raw payload for the deferred cache save.
                if (RENMETO.Data.TileCache.TryGetMemory(ti.id, out raw))
                    ti.pendingCacheJson = raw;
            }
            else
            {
                // Waits for the fetch; the callback stores the payload for the later disk write
                // and puts non-null results into the parsed cache. The refresh flag is passed on
                // to the fetch.
                yield return StartCoroutine(RENMETO.Data.OverpassClient.FetchTile(ti.lat, ti.lon, ti.halfSize, delegate(string payload, ParsedTile parsedTile)
                {
                    ti.data = parsedTile;
                    ti.pendingCacheJson = payload;
                    if (parsedTile != null) RENMETO.Data.TileCache.PutParsed(ti.id, parsedTile);
                }, refresh));
            }
            if (ti.data != null)
                Debug.Log("[RENMETO] tile " + ti.id + " data blds=" + ti.data.buildings.Count + " roads=" + ti.data.roads.Count + " parking=" + ti.data.parkingLots.Count);

            // No data or an empty result: retry later.
            if (ti.data == null || (ti.data.buildings.Count == 0 && ti.data.roads.Count == 0 && ti.data.parkingLots.Count == 0))
            {
                ti.loading = false;
                ti.nextTry = Time.realtimeSinceStartup + 10f;
                yield break;
            }
            // Streaming was disabled during the fetch; the tile is no longer tracked, so nothing
            // is built.
            if (!streamingEnabled) { ti.loading = false; yield break; }

            // Skip the heavy build if the player has already moved away.
            try
            {
                double dMoved = RENMETO.Core.CoordinateConverter.HaversineDist(
                    centerLat, centerLon, ti.lat, ti.lon);
                // Example: with a 6000 m load distance a tile more than 10000 m from the current
                // centre is not built.
                if (dMoved > (GetLoadDistance() + tileHalf * 4))
                {
                    ti.loading = false;
                    ti.nextTry = Time.realtimeSinceStartup + 15f; // retry if player heads back
                    yield break;
                }
            }
            catch { }


            // Only a reload keeps an old root; a first load builds into an empty ti.root.
            GameObject oldRoot = refresh ? ti.root : null;
            bool oldRootWasActive = oldRoot != null && oldRoot.activeSelf;
            // Copy of the old root's ids so they can be claimed again if the rebuild fails.
            List<long> stashedIds = refresh ? new List<long>(ti.liveIds) : null;
            if (oldRoot != null)
            {
                // Releasing before the build lets the new root claim the same buildings again.
                ReleaseTileIds(ti);
                oldRoot.SetActive(false);
                ti.root = null;
            }
            // BuildTileMesh writes the new root into ti.root, or leaves it null when it gives up
            // or builds nothing.
            yield return StartCoroutine(BuildTileMesh(ti));

            // If streaming was disabled while building, discard the partial tile and the hidden
            // old root, since the tile is no longer tracked, so we don't spawn orphan objects.
            if (!streamingEnabled)
            {
                if (ti.root != null) { ReleaseTileIds(ti); DestroyRoot(ti.root); }
                if (oldRoot != null) DestroyRoot(oldRoot);
                ti.root = null;
                ti.loading = false;
                yield break;
            }

            // If the build produced no mesh, restore the old root so the tile
            // stays visible and retry after a short gap.
            if (ti.root == null && oldRoot != null)
            {
                // The old root is still valid, so it returns with its visibility and ids.
                ti.root = oldRoot;
                oldRoot.SetActive(oldRootWasActive);
                if (stashedIds != null)
                    foreach (long sid in stashedIds) ClaimBuildingId(ti, sid);
                ti.loading = false;
                ti.nextTry = Time.realtimeSinceStartup + 10f; // retry soon, tile is alive
                yield break;
            }

            // The old root is destroyed only now that a replacement exists.
            if (oldRoot != null && oldRoot != ti.root) DestroyRoot(oldRoot);

            ti.reloadRequested = false;
            ti.loading = false;
            // Nothing built and nothing to restore: retry in 30 s, unless BuildTileMesh already
            // set a later retry time.
            if (ti.root == null)
            {
                if (ti.nextTry <= Time.realtimeSinceStartup)
                    ti.nextTry = Time.realtimeSinceStartup + 30f;
            }
            else
            {
                // A built tile has no backoff, so any later reload can queue it at once.
                ti.nextTry = 0;
                ti.loadedTime = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// True when the mean of the valid points falls where LandmarkBuilder.IsExcluded says to
        /// keep generic features out. Null or empty input, or an exception from the check, gives
        /// false.
        /// </summary>
        private static bool IsOnLandmarkSite(List<double[]> points)
        {
            if (points == null) return false;
            double avgLat = 0, avgLon = 0;
            int count = 0;
            foreach (double[] p in points)
            {
                if (p != null && p.Length >= 2) { avgLat += p[0]; avgLon += p[1]; count++; }
            }
            // No valid point means no centroid, so the footprint is not treated as a landmark
            // site.
            if (count == 0) return false;
            try { return RENMETO.Generation.LandmarkBuilder.IsExcluded(avgLat / count, avgLon / count); }
            catch { return false; }
        }

        /// <summary>
        /// True when ANY of the footprint points lies within 3.5 km of the runway centre.
        /// Uses the cached runway position when PrimeRunwayBounds has run, then a fixed
        /// fallback centre.
        /// </summary>
        private static bool IsOnKscRunway(List<double[]> points)
        {
            if (points == null) return false;

            // With the cached position primed, a single point within 3500 m is enough.
            if (runwayWorldReady)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    double[] p = points[i];
                    if (p == null || p.Length < 2) continue;
                    if (CoordinateConverter.HaversineDist(runwayLat, runwayLon, p[0], p[1]) <= 3500.0)
                        return true;
                }
            }

            // Fixed fallback centre.
            const double launchLat0 = 28.5320733;
            const double launchLon0 = -80.66050991;
            // The fixed centre is checked even when the cached one was checked first and nothing
            // matched.
            for (int i = 0; i < points.Count; i++)
            {
                double[] p = points[i];
                if (p == null || p.Length < 2) continue;
                if (CoordinateConverter.HaversineDist(launchLat0, launchLon0, p[0], p[1]) <= 3500)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Decides which tile builds a footprint, by testing its centroid against the tile square.
        /// The upper edges are exclusive, so a centroid exactly on the edge shared by two equal
        /// tiles at the same latitude falls in just one of them. No valid points means not owned.
        /// </summary>
        internal static bool IsOwnedByTile(List<double[]> points, double lat, double lon, double radius)
        {
            double avgLat, avgLon;
            if (!GetAverage(points, out avgLat, out avgLon)) return false;
            // Converts the metre radius to degrees; the longitude radius is widened by the tile's
            // own latitude.
            double radiusLat = radius / CoordinateConverter.LatitudeMetersPerDegree;
            double radiusLon = radius / CoordinateConverter.LongitudeMetersPerDegree(lat);
            double dy = avgLat - lat;
            // Wrap-aware longitude difference, so tiles next to the antimeridian still match their
            // footprints.
            double dx = LongitudeDelta(avgLon, lon);
            const double rEps = 1e-9; // tolerance for float drift
            return dy >= -radiusLat - rEps && dy < radiusLat - rEps &&
                dx >= -radiusLon - rEps && dx < radiusLon - rEps;
        }

        /// <summary>True when the road geometry has any segment inside the tile square.</summary>
        private bool RoadIntersectsTile(List<double[]> points, double lat, double lon, double radius)
        {
            // Unlike buildings, a road is not assigned by centroid: every tile its segments reach
            // selects it.
            if (points == null) return false;
            // Check every segment, not just the points: a way can cross the tile
            // with all of its points outside it.
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // Filled by TryClipSegment; only a range with t1 greater than t0 counts as
                // reaching the tile.
                double t0;
                double t1;
                if (RoadMeshBuilder.TryClipSegment(points[i], points[i + 1], lat, lon, radius, out t0, out t1) && t1 > t0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks up to max buildings spread across an 8 × 8 grid over the tile. Cells are visited
        /// round robin, taking the first building of every non-empty cell, then the second, and so
        /// on, so dense cells cannot crowd out sparse ones. A list already within the cap is
        /// returned as the same instance.
        /// </summary>
        private List<BuildingData> SelectBuildings(List<BuildingData> buildings, double lat, double lon, double radius, int max)
        {
            if (buildings == null || buildings.Count <= max) return buildings;
            double radiusLat = radius / CoordinateConverter.LatitudeMetersPerDegree;
            double radiusLon = radius / CoordinateConverter.LongitudeMetersPerDegree(lat);
            List<List<BuildingData>> cells = new List<List<BuildingData>>();
            for (int i = 0; i < 64; i++) cells.Add(new List<BuildingData>());
            foreach (BuildingData b in buildings)
            {
                double bLat, bLon;
                // A building without a valid point is dropped from the selection.
                if (!GetAverage(b.footprint, out bLat, out bLon)) continue;
                // Relative position across the tile, 0 at the west edge and 1 at the east edge; a
                // building at the centre gives 0.5 and cell 4.
                double relX = (LongitudeDelta(bLon, lon) + radiusLon) / (radiusLon * 2);
                double relY = (bLat - lat + radiusLat) / (radiusLat * 2);
                // Clamping puts footprints whose centroid lies outside the tile square into the
                // border cells.
                int cx = Mathf.Clamp((int)(relX * 8), 0, 7);
                int cy = Mathf.Clamp((int)(relY * 8), 0, 7);
                cells[cy * 8 + cx].Add(b);
            }
            List<BuildingData> selected = new List<BuildingData>(max);
            int offset = 0;
            // Ends when the cap is reached or a full pass over all cells added nothing.
            while (selected.Count < max)
            {
                bool any = false;
                foreach (List<BuildingData> cell in cells)
                {
                    if (offset < cell.Count)
                    {
                        selected.Add(cell[offset]);
                        any = true;
                        if (selected.Count >= max) break;
                    }
                }
                if (!any) break;
                offset++;
            }
            return selected;
        }

        /// <summary>Removes duplicate ids and duplicate or nested overlapping shells.
        /// Larger footprints are kept first; a smaller one is dropped when either
        /// centroid lies inside the other or their bounding boxes overlap by more
        /// than 12% of the smaller area.</summary>
        private List<BuildingData> FilterOverlappingBuildings(List<BuildingData> buildings)
        {
            // Keeps the largest footprint of every cluster of overlapping shells. The result is
            // ordered by descending area, which matters to BuildTileMesh because the detail budget
            // there goes to the first entries. Footprints with fewer than three points or no valid
            // point are dropped.
            if (buildings == null || buildings.Count < 2) return buildings;

            // Drop repeated ids first.
            HashSet<long> seen = new HashSet<long>();
            // The first entry of each id wins; null entries are dropped here.
            List<BuildingData> uniqued = new List<BuildingData>(buildings.Count);
            foreach (BuildingData b in buildings)
                if (b != null && seen.Add(b.id)) uniqued.Add(b);
            buildings = uniqued;
            if (buildings.Count < 2) return buildings;
            List<Tuple<BuildingData, double, double, double, double, double>> items =
                new List<Tuple<BuildingData, double, double, double, double, double>>();
            // Small bounding-box pad so shells differing by a metre or two still overlap.
            const double latPad = 0.000035; // ~3.5m
            const double lonPad = 0.000035;
            foreach (BuildingData b in buildings)
            {
                if (b == null || b.footprint == null || b.footprint.Count < 3) continue;
                double minLat = double.MaxValue, maxLat = double.MinValue;
                double minLon = double.MaxValue, maxLon = double.MinValue;
                foreach (double[] p in b.footprint)
                {
                    if (p == null || p.Length < 2) continue;
                    double pLat = p[0], pLon = p[1];
                    if (pLat < minLat) minLat = pLat;
                    if (pLat > maxLat) maxLat = pLat;
                    if (pLon < minLon) minLon = pLon;
                    if (pLon > maxLon) maxLon = pLon;
                }
                // No valid point means no bounding box, so the building is left out.
                if (minLat == double.MaxValue) continue;

                // Shoelace-style area magnitude used to rank buildings by size.
                double area = 0;
                // The sum wraps around from the last point to the first.
                for (int i = 0; i < b.footprint.Count; i++)
                {
                    double[] a = b.footprint[i], c = b.footprint[(i + 1) % b.footprint.Count];
                    if (a == null || c == null || a.Length < 2 || c.Length < 2) continue;
                    // Computed in (lat,lon) space - adequate for ranking.
                    area += (c[0] - a[0]) * (c[1] + a[1]);
                }
                // Only the magnitude is kept, so winding order doesn't matter; the value is in
                // squared degrees, the same units as the box overlap below.
                area = Math.Abs(area);

                // Stored as building, padded minimum and maximum latitude, padded minimum and
                // maximum longitude, and area.
                items.Add(new Tuple<BuildingData, double, double, double, double, double>(b, minLat - latPad, maxLat + latPad, minLon - lonPad, maxLon + lonPad, area));
            }

            // Largest first, so every shell is compared only with larger ones already kept.
            items.Sort(delegate(Tuple<BuildingData, double, double, double, double, double> x, Tuple<BuildingData, double, double, double, double, double> y)
            {
                return y.Item6.CompareTo(x.Item6);
            });

            List<BuildingData> result = new List<BuildingData>(items.Count);
            List<Tuple<BuildingData, double, double, double, double, double>> kept =
                new List<Tuple<BuildingData, double, double, double, double, double>>();

            foreach (Tuple<BuildingData, double, double, double, double, double> curr in items)
            {
                bool duplicate = false;
                foreach (Tuple<BuildingData, double, double, double, double, double> other in kept)
                {
                    // The padded boxes serve as a quick reject before the exact tests.
                    bool latOverlap = curr.Item2 < other.Item3 && curr.Item3 > other.Item2;
                    bool lonOverlap = curr.Item4 < other.Item5 && curr.Item5 > other.Item4;
                    if (!(latOverlap && lonOverlap)) continue;

                    // Nested shells: either centroid inside the other footprint.
                    double cLat, cLon;
                    // A centroid inside the other footprint marks a nested or duplicate shell.
                    if (GetAverage(curr.Item1.footprint, out cLat, out cLon) &&
                        PointInPolygon(cLat, cLon, other.Item1.footprint))
                    {
                        duplicate = true;
                        break;
                    }
                    double oLat, oLon;
                    if (GetAverage(other.Item1.footprint, out oLat, out oLon) &&
                        PointInPolygon(oLat, oLon, curr.Item1.footprint))
                    {
                        duplicate = true;
                        break;
                    }

                    // Overlap area expressed as fraction of the smaller shell, from the unpadded
                    // boxes, so neighbours a few metres apart do not count as overlapping.
                    double oLatMin = Math.Max(curr.Item2, other.Item2) + latPad;
                    // Adding and removing the pad again gives the overlap of the unpadded boxes.
                    double oLatMax = Math.Min(curr.Item3, other.Item3) - latPad;
                    double oLonMin = Math.Max(curr.Item4, other.Item4) + lonPad;
                    double oLonMax = Math.Min(curr.Item5, other.Item5) - lonPad;
                    if (oLatMin >= oLatMax || oLonMin >= oLonMax) continue;
                    double overlapArea = (oLatMax - oLatMin) * (oLonMax - oLonMin);
                    // smaller is the lesser of the two stored area sums.
                    double smaller = Math.Min(curr.Item6, other.Item6);
                    if (smaller <= 0) continue;
                    double ratio = overlapArea / smaller;
                    // Example: a stored smaller area of 100 units and a box overlap of 15 units
                    // give 0.15, above 0.12, so the current shell is dropped.
                    if (ratio > 0.12)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    result.Add(curr.Item1);
                    kept.Add(curr);
                }
            }

            return result;
        }

        /// <summary>Standard ray-casting point-in-polygon.</summary>
        private bool PointInPolygon(double lat, double lon, List<double[]> poly)
        {
            // Fewer than three points cannot enclose anything, so this returns false.
            if (poly == null || poly.Count < 3) return false;
            bool inside = false;
            int j = poly.Count - 1;
            // j trails i by one point, so every edge, including the closing edge from the last
            // point to the first, is visited once.
            for (int i = 0; i < poly.Count; j = i++)
            {
                double[] pi = poly[i], pj = poly[j];
                if (pi == null || pj == null || pi.Length < 2 || pj.Length < 2) continue;
                double latI = pi[0], lonI = pi[1];
                double latJ = pj[0], lonJ = pj[1];
                // Edges spanning more than 180 degrees of longitude are skipped rather than tested
                // the long way round.
                if (Math.Abs(lonI - lonJ) > 180.0) continue;
                // Flips on every edge that straddles the point's latitude and crosses its
                // longitude line at a larger longitude.
                if ((latI > lat) != (latJ > lat) &&
                    (lon < (lonJ - lonI) * (lat - latI) / (latJ - latI + 1e-12) + lonI))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Same 8 × 8 round robin as SelectBuildings, placing each road by its vertex nearest the
        /// tile centre. Within a cell wider roads come first and the id breaks ties, so the
        /// selection is repeatable. A list within the cap is returned unchanged.
        /// </summary>
        private List<RoadData> SelectRoads(List<RoadData> roads, double lat, double lon, double radius, int max)
        {
            if (roads == null || roads.Count <= max) return roads;
            double radiusLat = radius / CoordinateConverter.LatitudeMetersPerDegree;
            double radiusLon = radius / CoordinateConverter.LongitudeMetersPerDegree(lat);
            List<List<RoadData>> cells = new List<List<RoadData>>();
            for (int i = 0; i < 64; i++) cells.Add(new List<RoadData>());
            foreach (RoadData road in roads)
            {
                double roadLat, roadLon;
                // Roads without a valid point are dropped from the selection.
                if (!GetRoadCenter(road, lat, lon, out roadLat, out roadLon)) continue;
                double relX = (LongitudeDelta(roadLon, lon) + radiusLon) / (radiusLon * 2);
                double relY = (roadLat - lat + radiusLat) / (radiusLat * 2);
                int cx = Mathf.Clamp((int)(relX * 8), 0, 7);
                int cy = Mathf.Clamp((int)(relY * 8), 0, 7);
                cells[cy * 8 + cx].Add(road);
            }
            foreach (List<RoadData> cell in cells)
            {
                cell.Sort(delegate(RoadData a, RoadData b)
                {
                    float wa = 5f;
                    float wb = 5f;
                    try { wa = OsmTags.RoadWidth(a != null ? a.highwayType : null); } catch { }
                    try { wb = OsmTags.RoadWidth(b != null ? b.highwayType : null); } catch { }
                    // Descending width; a width lookup that throws counts as 5.
                    int cmp = wb.CompareTo(wa);
                    if (cmp != 0) return cmp;
                    return a.id.CompareTo(b.id);
                });
            }
            List<RoadData> selected = new List<RoadData>(max);
            int offset = 0;
            while (selected.Count < max)
            {
                bool any = false;
                foreach (List<RoadData> cell in cells)
                {
                    if (offset < cell.Count)
                    {
                        selected.Add(cell[offset]);
                        any = true;
                        if (selected.Count >= max) break;
                    }
                }
                if (!any) break;
                offset++;
            }
            return selected;
        }

        /// <summary>
        /// Returns the road vertex closest to the given point, measured as squared degree distance
        /// with a wrap-aware longitude. False when the road has no valid point.
        /// </summary>
        private bool GetRoadCenter(RoadData road, double lat, double lon, out double roadLat, out double roadLon)
        {
            roadLat = 0; roadLon = 0;
            if (road == null || road.points == null) return false;
            double best = double.MaxValue;
            int count = 0;
            foreach (double[] p in road.points)
            {
                if (p != null && p.Length >= 2)
                {
                    double dLat = p[0] - lat;
                    double dLon = LongitudeDelta(p[1], lon);
                    double dist = dLat * dLat + dLon * dLon;
                    // Ties keep the earlier vertex.
                    if (dist < best) { best = dist; roadLat = p[0]; roadLon = p[1]; }
                    count++;
                }
            }
            return count > 0;
        }

        /// <summary>Average of the valid points; false when there are none.</summary>
        private static bool GetAverage(List<double[]> points, out double lat, out double lon)
        {
            // Outputs are zero whenever the result is false.
            lat = 0.0;
            lon = 0.0;
            if (points == null) return false;
            int count = 0;
            foreach (double[] p in points)
            {
                if (p != null && p.Length >= 2) { lat += p[0]; lon += p[1]; count++; }
            }
            // Points shorter than two values are ignored; with none left the average is undefined.
            if (count == 0) return false;
            // A plain mean of latitude and longitude, not wrap-aware.
            lat /= count; lon /= count;
            return true;
        }

        /// <summary>
        /// Brings a longitude difference into −180..180. Example: 179 against a centre of −179
        /// gives 358, reduced to −2.
        /// </summary>
        internal static double LongitudeDelta(double lon, double center)
        {
            double delta = lon - center;
            while (delta > 180) delta -= 360;
            while (delta < -180) delta += 360;
            return delta;
        }

        /// <summary>
        /// Merges every mesh under the root's direct children by shared material into a few
        /// combined meshes, optionally with colliders, then destroys the source children. Work is
        /// spread across frames: one yield per 32 children scanned and one before each combine.
        /// </summary>
        private IEnumerator CombineTileMeshes(GameObject root, bool addColliders)
        {
            // The root may already be gone by the time this coroutine runs.
            if (root == null) yield break;

            // One list of batches per material; only the last batch of each list receives new
            // meshes.
            Dictionary<Material, List<MeshBatch>> batches = new Dictionary<Material, List<MeshBatch>>();
            List<GameObject> sources = new List<GameObject>();
            int scanned = 0;
            foreach (Transform child in root.transform)
            {
                // Children named with the baked_ prefix are left out of combining and are not
                // destroyed.
                if (child != null && child.name != null && child.name.StartsWith("baked_")) continue;
                // Inactive renderers are included as well.
                MeshRenderer[] renderers = child.GetComponentsInChildren<MeshRenderer>(true);
                bool hadMesh = false;
                foreach (MeshRenderer renderer in renderers)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null || renderer.sharedMaterial == null) continue;
                    Mesh mesh = filter.sharedMesh;
                    // A mesh already over the vertex limit is left out of combining.
                    if (mesh.vertexCount > 60000) continue;
                    Material mat = renderer.sharedMaterial;
                    List<MeshBatch> list;
                    if (!batches.TryGetValue(mat, out list))
                    {
                        list = new List<MeshBatch>();
                        batches.Add(mat, list);
                    }
                    MeshBatch batch = list.Count > 0 ? list[list.Count - 1] : null;
                    // Opens a new batch when adding this mesh would pass 60000 vertices.
                    if (batch == null || batch.vertices + mesh.vertexCount > 60000)
                    {
                        batch = new MeshBatch();
                        batch.material = mat;
                        batch.castShadows = renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off;
                        batch.receiveShadows = renderer.receiveShadows;
                        list.Add(batch);
                    }
                    else
                    {
                        if (renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                            batch.castShadows = true;
                        if (renderer.receiveShadows) batch.receiveShadows = true;
                    }
                    CombineInstance ci = new CombineInstance();
                    ci.mesh = mesh;
                    // Walk up the parent chain to compute a local matrix relative to root.
                    Matrix4x4 localMatrix = Matrix4x4.identity;
                    // Composes local transforms upward until the root, so the result maps mesh
                    // space into root space. Example for a grandchild: TRS(child) ×
                    // TRS(grandchild).
                    Transform t = filter.transform;
                    while (t != null && t != root.transform)
                    {
                        localMatrix = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * localMatrix;
                        t = t.parent;
                        if (t == null) break;
                    }
                    ci.transform = localMatrix;
                    batch.items.Add(ci);
                    batch.vertices += mesh.vertexCount;
                    hadMesh = true;
                }
                // Only children that gave at least one mesh are destroyed afterwards.
                if (hadMesh) sources.Add(child.gameObject);
                int count = ++scanned;
                if ((count & 31) == 0) yield return null;
            }

            foreach (KeyValuePair<Material, List<MeshBatch>> kv in batches)
            {
                foreach (MeshBatch batch in kv.Value)
                {
                    // Empty batches are skipped.
                    if (batch.items.Count == 0) continue;
                    yield return null;
                    Mesh combined = new Mesh();
                    combined.name = "tile_mesh";
                    // Merges into a single submesh, applies each item's matrix and writes no
                    // lightmap data.
                    combined.CombineMeshes(batch.items.ToArray(), true, true, false);
                    try { combined.RecalculateBounds(); } catch { }
                    GameObject obj = MeshObject.Add(root, "tile_batch", Vector3.zero, combined, batch.material,
                        batch.receiveShadows, null, null, batch.castShadows);
                    // Marking materials get no collider.
                    if (addColliders && !RENMETO.Generation.ParkingLotMeshBuilder.IsMarkingMaterial(batch.material))
                    {
                        MeshCollider collider = obj.AddComponent<MeshCollider>();
                        collider.sharedMesh = combined;
                        collider.convex = false;
                    }
                }
            }

            // Source objects, with their meshes, are destroyed only after every combined batch
            // exists.
            foreach (GameObject source in sources) DestroyRoot(source);
        }

        /// <summary>Sets the layer on the object and all of its children.</summary>
        private void SetLayerRecursively(GameObject root, int layer)
        {
            // A null object or a negative layer, such as a missing layer name, leaves everything
            // unchanged.
            if (root == null || layer < 0) return;
            root.layer = layer;
            foreach (Transform child in root.transform) SetLayerRecursively(child.gameObject, layer);
        }

        /// <summary>
        /// Destroys the tile's root, frees its building ids and drops the entry. A coroutine still
        /// holding the TileInfo then fails its check that the map still points at it.
        /// </summary>
        private void UnloadTile(string id)
        {
            TileInfo ti;
            if (tiles.TryGetValue(id, out ti))
            {
                DestroyTileRoot(ti);
                // Clearing the flag leaves the detached TileInfo in an idle state.
                ti.loading = false;
                tiles.Remove(id);
            }
        }

        /// <summary>
        /// Frees the ids before destroying so other tiles can build those buildings; the root is
        /// detached from the tile before it is destroyed.
        /// </summary>
        private void DestroyTileRoot(TileInfo ti)
        {
            if (ti == null) return;
            ReleaseTileIds(ti);
            GameObject root = ti.root;
            ti.root = null;
            DestroyRoot(root);
        }

        /// <summary>
        /// Destroys the meshes held by every MeshFilter under the root, then the root itself.
        /// Unity's Object.Destroy defers the destruction to the end of the frame. Every error is
        /// swallowed.
        /// </summary>
        private void DestroyRoot(GameObject root)
        {
            if (root == null) return;
            try
            {
                foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter != null && filter.sharedMesh != null)
                        try { UnityEngine.Object.Destroy(filter.sharedMesh); } catch { }
                }
                UnityEngine.Object.Destroy(root);
            }
            catch { }
        }

        /// <summary>
        /// Destroy every tile root, clean up the shared builder materials and
        /// destroy this streamer's own materials.
        /// </summary>
        public void CleanupAll()
        {
            // Copies the keys first because UnloadTile removes entries.
            foreach (string id in new List<string>(tiles.Keys)) UnloadTile(id);
            tiles.Clear();
            // Each builder cleanup is isolated so one failure doesn't skip the others.
            try { RENMETO.Generation.SharedMats.Cleanup(); } catch { }
            try { RENMETO.Generation.RoadMeshBuilder.Cleanup(); } catch { }
            try { RENMETO.Generation.ParkingLotMeshBuilder.Cleanup(); } catch { }
            try { RENMETO.Generation.CityLightsBuilder.Cleanup(); } catch { }
            // The streamer's own materials are destroyed last, after the builder cleanups.
            if (farMat != null) Destroy(farMat);
            if (midMat != null) Destroy(midMat);
            if (roadMat != null) Destroy(roadMat);
        }

        /// <summary>
        /// Requests a fresh fetch of every tile within range. Current roots stay visible until
        /// their replacements are built, and the tiles are queued nearest to the centre first.
        /// </summary>
        public void ReloadLoadedTiles()
        {
            // Pending fetches and queues are dropped so only the reload order remains.
            OverpassClient.CancelRequests();
            pendingTiles.Clear();
            prefetchTiles.Clear();
            queuedTiles.Clear();
            // Queues unbuilt tiles first; the loop below then adds the reloads.
            if (hasCenter) UpdateStreaming();
            List<TileInfo> queue = new List<TileInfo>();
            int count = 0;
            foreach (TileInfo ti in tiles.Values)
            {
                // Tiles farther than one tile past the load distance are not reloaded.
                if (CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > GetLoadDistance() + tileHalf * 2)
                    continue;
                ti.reloadRequested = true;
                // The current root stays visible; LoadTile swaps it out only after
                // the replacement is built.
                ti.data = null;
                // Clears any backoff so the reload starts now.
                ti.nextTry = 0;
                queue.Add(ti);
                count++;
            }
            queue.Sort(delegate(TileInfo x, TileInfo y)
            {
                double dx = CoordinateConverter.HaversineDist(centerLat, centerLon, x.lat, x.lon);
                double dy = CoordinateConverter.HaversineDist(centerLat, centerLon, y.lat, y.lon);
                return dx.CompareTo(dy);
            });
            // Same 25 immediate, rest prefetch split as UpdateStreaming.
            int immediateAdded = 0;
            foreach (TileInfo ti in queue)
            {
                queuedTiles.Add(ti.id);
                if (immediateAdded < ImmediateTileCount)
                {
                    pendingTiles.Enqueue(ti);
                    immediateAdded++;
                }
                else
                {
                    prefetchTiles.Enqueue(ti);
                }
            }
            if (pendingRoutine == null && pendingTiles.Count > 0)
                pendingRoutine = StartCoroutine(StartTilesStaggered());
            Debug.Log("[RENMETO] reload queued " + count + " tiles immediate=" + immediateAdded);
            // Shown on screen for 4 s in the upper left.
            ScreenMessages.PostScreenMessage("[RENMETO] Reloading " + count + " tiles", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void OnDestroy()
        {
            // Fetches are cancelled and the event is unsubscribed before the tiles are torn down.
            OverpassClient.CancelRequests();
            try { GameEvents.onFloatingOriginShift.Remove(OnFloatingOriginShift); } catch { }
            CleanupAll();
        }

        /// <summary>
        /// Builds the buildings, roads, parking lots and landmarks of one tile under a
        /// new root, combines the meshes and queues the raw payload for the disk cache.
        /// </summary>
        private IEnumerator BuildTileMesh(TileInfo ti)
        {
            // The tile's data must be set; callers only get here after checking it.
            RENMETO.Data.ParsedTile tile = ti.data;
            // A rebuild passes the tier through ti.lodTier; a first build computes one from the
            // current distance.
            int lodTier = ti.lodTier >= 0 ? ti.lodTier : GetLodTier(ti);
            ti.lodTier = lodTier;

            // Near builds up to 2200 buildings, mid 900, far 350.
            int lodCap = GetMaxPerTile(lodTier);
            // lodTier 0 = Near, 1 = Mid, 2 = Far
            bool nearRoads = (lodTier == LODNear);
            bool buildParking = (lodTier == LODNear);
            bool detailedBuildings = (lodTier == LODNear);
            bool expensiveBuildingDetails = (lodTier == LODNear);

            CelestialBody body = null;
            try { body = FlightGlobals.GetHomeBody(); } catch { }
            // Gives up before creating a root, so callers see ti.root still null.
            if (body == null) { yield break; }

            // Altitude 0 here and in RefreshTileAnchors keeps creation and re-anchoring
            // consistent.
            Vector3d centerWorld = body.GetWorldSurfacePosition(ti.lat, ti.lon, 0);
            ti.centerWorld = centerWorld;
            GameObject root = new GameObject("tile_" + ti.id);
            root.transform.position = new Vector3((float)centerWorld.x, (float)centerWorld.y, (float)centerWorld.z);
            try
            {
                Vector3d up = (centerWorld - body.position).normalized;
                Vector3 upF = new Vector3((float)up.x, (float)up.y, (float)up.z);
                root.transform.rotation = Quaternion.FromToRotation(Vector3.up, upF);
            }
            catch { }
            // Assigned before any content exists, so RefreshTileAnchors keeps the root anchored
            // during a long build.
            ti.root = root;
            ti.bounds = new Bounds(root.transform.position,
                new Vector3((float)ti.halfSize * 2.5f, 2000f, (float)ti.halfSize * 2.5f));
            // Applied to the root now and to every child again after combining.
            if (aeroFxIgnoreLayer >= 0) root.layer = aeroFxIgnoreLayer;

            List<BuildingData> selectedBuildings = new List<BuildingData>(tile.buildings);
            // Drops invalid footprints, footprints whose centroid belongs to another tile, and
            // those on a landmark site or near the runway.
            selectedBuildings.RemoveAll(delegate(BuildingData b)
            {
                return b == null || b.footprint == null || b.footprint.Count < 3 ||
                    !IsOwnedByTile(b.footprint, ti.lat, ti.lon, ti.halfSize) ||
                    IsOnLandmarkSite(b.footprint) ||
                    IsOnKscRunway(b.footprint);
            });
            // Spatial selection first, then overlap removal; the result is ordered largest first.
            selectedBuildings = SelectBuildings(selectedBuildings, ti.lat, ti.lon, ti.halfSize, lodCap);
            selectedBuildings = FilterOverlappingBuildings(selectedBuildings);
            int totalBuildings = selectedBuildings.Count;
            int builtBuildings = 0;
            int yieldBuildings = 0;
            int madeStructures = 0;
            // Start of the 2.5 ms time slices used for yielding across the building, road and
            // parking loops.
            float lastYield = Time.realtimeSinceStartup;
            // Abort if streaming has re-centred too far from this tile.
            double abortStreamDist = GetLoadDistance() + tileHalf * 4;
            // A tile already too far from the centre stops here, before any building is made.
            try
            {
                if (CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > abortStreamDist)
                {
                    yield break;
                }
            }
            catch { }

            // Local east/north tangent frame of the tile.
            Vector3d tileEast = new Vector3d(1, 0, 0);
            Vector3d tileNorth = new Vector3d(0, 0, 1);
            bool tangentOk = false;
            // Derives east from a terrain point 0.001 degrees east of the centre, removes its
            // component along the up direction, and takes north as the cross product of east and
            // up, perpendicular to both.
            try
            {
                Vector3d tz = CoordinateConverter.GetTerrainSurfacePosition(body, ti.lat, ti.lon);
                Vector3d te = CoordinateConverter.GetTerrainSurfacePosition(body, ti.lat, ti.lon + 0.001);
                Vector3d tn = (tz - body.position).normalized;
                Vector3d step = te - tz;
                Vector3d ce = (step - tn * Vector3d.Dot(step, tn)).normalized;
                Vector3d cnorth = Vector3d.Cross(ce, tn).normalized;
                // Both axes must be finite and of unit length; the fixed defaults are used only as
                // placeholders and never for building.
                if (MeshGuard.IsValidWorld(ce) && MeshGuard.IsValidWorld(cnorth) && ce.sqrMagnitude > 0.5 && cnorth.sqrMagnitude > 0.5)
                {
                    tileEast = ce;
                    tileNorth = cnorth;
                    tangentOk = true;
                }
            }
            catch { tangentOk = false; }
            // A tile without a usable frame is removed and retried after 10 s.
            if (!tangentOk)
            {
                DestroyTileRoot(ti);
                ti.nextTry = Time.realtimeSinceStartup + 10f;
                yield break;
            }

            // seenBuildingIds catches repeats inside this tile; ClaimBuildingId catches buildings
            // already live in another tile.
            HashSet<long> seenBuildingIds = new HashSet<long>();
            int dupSkipped = 0;

            // Buildings are baked into a few combined meshes per tile instead of
            // one object per building.
            int buildingBudget = 0;
            // In near tiles the first 400 buildings of the list, the largest after the overlap
            // filter, get detail; useDetail is false for every other tier.
            if (lodTier == LODNear) buildingBudget = DetailedBuildingsPerTile;
            else if (lodTier == LODMid) buildingBudget = 48;
            BakedTileBatches bldBatches = new BakedTileBatches();
            for (int bi = 0; bi < totalBuildings; bi++)
            {
                BuildingData building = selectedBuildings[bi];
                if (building.footprint == null || building.footprint.Count < 3 || !seenBuildingIds.Add(building.id)) continue;
                // Refused ids are counted in dupSkipped for the log.
                if (!ClaimBuildingId(ti, building.id))
                {
                    dupSkipped++;
                    continue;
                }
                bool useDetail = detailedBuildings && bi < buildingBudget;
                bool ok = false;
                try
                {
                    // Adds the building to the shared batches instead of creating an object of its
                    // own; a thrown error counts as not built and only the first few are logged.
                    ok = BuildingMeshBuilder.BuildLocalBatched(building, root.transform, body,
                        farMat, midMat, useDetail, expensiveBuildingDetails, bldBatches,
                        tileEast, tileNorth);
                }
                catch (Exception e)
                {
                    if (builtBuildings < 3) Debug.Log("[RENMETO] bld err " + e.Message);
                }
                if (ok) builtBuildings++;
                int idx = ++yieldBuildings;
                // Yields at most every second building and only after 2.5 ms have passed.
                if ((idx & 1) == 0 && Time.realtimeSinceStartup - lastYield > 0.0025f)
                {
                    yield return null;
                    lastYield = Time.realtimeSinceStartup;
                }
            }

            // Near tiles, or tiles within 4 km, count as near for emitting and colliders.
            double tileCamDist = 0;
            try
            {
                tileCamDist = CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon);
            }
            catch { }
            // A mid or far tile within 4 km still counts as near for emitting and colliders.
            bool isNearTile = (lodTier == LODNear) || tileCamDist < 4000.0;
            yield return StartCoroutine(bldBatches.EmitRoutine(root.transform, isNearTile, true));

            try
            {
                // Queues the facade textures for every texture type the batches used.
                foreach (string m in bldBatches.usedTexTypes) RENMETO.Generation.SharedMats.QueueExternalFacade(m);
            }
            catch { }

            List<RENMETO.Data.RoadData> selectedRoads = new List<RENMETO.Data.RoadData>();
            HashSet<long> seenRoadIds = new HashSet<long>();
            // Collects roads that are unique by id, reach the tile and are not near the runway,
            // stopping early if the root is gone, streaming is off or the centre has moved too
            // far.
            for (int ri = 0; ri < tile.roads.Count; ri++)
            {
                if (root == null || !streamingEnabled) yield break;
                RENMETO.Data.RoadData rd = tile.roads[ri];
                if (rd != null && rd.points != null && rd.points.Count >= 2 && seenRoadIds.Add(rd.id) &&
                    RoadIntersectsTile(rd.points, ti.lat, ti.lon, ti.halfSize) && !IsOnKscRunway(rd.points))
                    selectedRoads.Add(rd);
                if (root == null || !streamingEnabled) yield break;
                if (Time.realtimeSinceStartup - lastYield > 0.0025f)
                {
                    yield return null;
                    lastYield = Time.realtimeSinceStartup;
                }
                try
                {
                    if (CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > abortStreamDist)
                        yield break;
                }
                catch { }
            }

            int madeRoads = 0;
            int tileRoadsPossible = selectedRoads.Count;
            int roadCap;
            // Near allows 4000 roads, mid 1500, far 700.
            switch (lodTier)
            {
                case LODMid:  roadCap = 1500; break;
                case LODFar:  roadCap = 700;  break;
                default:      roadCap = 4000; break;
            }

            selectedRoads = SelectRoads(selectedRoads, ti.lat, ti.lon, ti.halfSize, roadCap);

            // Logged with the source, eligible and selected counts for each tile.
            int selectedRoadsCount = selectedRoads.Count;
            Debug.Log("[RENMETO] tile " + ti.id + " roads source=" + tile.roads.Count +
                      " eligible=" + tileRoadsPossible + " selected=" + selectedRoadsCount);

            float lastRoadYield = -999f;
            // Time budget handed to each BuildLocalRoutine call.
            float roadBuildBudget = 0.5f;
            for (int ri = 0; ri < selectedRoadsCount; ri++)
            {
                RENMETO.Data.RoadData rd = selectedRoads[ri];
                GameObject go = null;
                if (root == null || !streamingEnabled) yield break;
                // The builder's IEnumerator is driven by hand because C# forbids yield return
                // inside a try block that has a catch clause. MoveNext sits in its own try/catch
                // and the yield sits in the surrounding try/finally, so one failing road is logged
                // and skipped without ending the tile.
                IEnumerator buildRoadRoutine = RENMETO.Generation.RoadMeshBuilder.BuildLocalRoutine(
                    rd, root.transform, body, roadMat, ti.lat, ti.lon, ti.halfSize, delegate(GameObject result)
                    {
                        go = result;
                    }, nearRoads, roadBuildBudget);
                try
                {
                    while (root != null && streamingEnabled)
                    {
                        bool moved = false;
                        try { moved = buildRoadRoutine.MoveNext(); }
                        catch (Exception e)
                        {
                            Debug.LogWarning("[RENMETO] tile " + ti.id + " road " + rd.id + " err " + e.Message);
                            break;
                        }
                        // The road's routine has finished.
                        if (!moved) break;
                        yield return buildRoadRoutine.Current;
                    }
                }
                finally
                {
                    // Disposing runs the builder's own finally blocks even when this coroutine
                    // leaves early.
                    IDisposable disposable = buildRoadRoutine as IDisposable;
                    if (disposable != null) disposable.Dispose();
                }
                // The root or streaming may have gone while the road was being built.
                if (root == null || !streamingEnabled) yield break;
                if (go != null) madeRoads++;

                yieldBuildings++;
                // Progress is logged at most every 10 s.
                if (Time.realtimeSinceStartup - lastRoadYield > 10f)
                {
                    lastRoadYield = Time.realtimeSinceStartup;
                    Debug.Log("[RENMETO] tile " + ti.id + " road progress " + (ri + 1) + "/" + selectedRoadsCount);
                }
                // Abort if the player re-centred beyond this tile meanwhile.
                try
                {
                    if (CoordinateConverter.HaversineDist(centerLat, centerLon, ti.lat, ti.lon) > abortStreamDist)
                        yield break;
                }
                catch { }
                if (Time.realtimeSinceStartup - lastYield > 0.0025f)
                {
                    yield return null;
                    lastYield = Time.realtimeSinceStartup;
                }
            }

            int madeParking = 0;
            if (buildParking)
            {
                List<ParkingData> selectedParking = new List<ParkingData>(tile.parkingLots);
                HashSet<long> parkingIds = new HashSet<long>();
                // Same filters as buildings, plus a per-tile duplicate id check.
                selectedParking.RemoveAll(delegate(ParkingData p)
                {
                    return p == null || p.footprint == null || p.footprint.Count < 3 ||
                        !IsOwnedByTile(p.footprint, ti.lat, ti.lon, ti.halfSize) ||
                        IsOnLandmarkSite(p.footprint) ||
                        IsOnKscRunway(p.footprint) ||
                        !parkingIds.Add(p.id);
                });
                // totalBuildings is reused here as the parking count, capped at 250.
                totalBuildings = Math.Min(selectedParking.Count, MaxParkingLotsPerTile);
                for (int pi = 0; pi < totalBuildings; pi++)
                {
                    ParkingData pdata = selectedParking[pi];
                    GameObject park = null;
                    try
                    {
                        park = ParkingLotMeshBuilder.BuildLocal(pdata, root.transform, body, roadMat);
                    }
                    catch { }
                    if (park != null) madeParking++;
                    int idx = ++yieldBuildings;
                    if ((idx & 1) == 0 && Time.realtimeSinceStartup - lastYield > 0.0025f)
                    {
                        yield return null;
                        lastYield = Time.realtimeSinceStartup;
                    }
                }
            }

            List<LandmarkBuilder.LandmarkDef> spawnDefs = new List<LandmarkBuilder.LandmarkDef>();
            bool hasLandmarks = false;
            // Landmarks for this tile are queried and each one is spawned on its own frame; errors
            // are logged and skipped.
            try { hasLandmarks = LandmarkBuilder.TryGetLandmarksForTile(ti.lat, ti.lon, ti.halfSize, spawnDefs); }
            catch (Exception e) { Debug.Log("[RENMETO] landmark query err " + e.Message); }
            if (hasLandmarks)
            {
                foreach (LandmarkBuilder.LandmarkDef def in spawnDefs)
                {
                    try
                    {
                        if (LandmarkBuilder.Spawn(def, root.transform, body) != null) madeStructures++;
                    }
                    catch (Exception e) { Debug.Log("[RENMETO] landmark spawn err " + e.Message); }
                    yield return null;
                }
            }

            // Combine the remaining children by shared material.
            yield return StartCoroutine(CombineTileMeshes(root, isNearTile));
            // Combining created new children, so the layer is applied again across the whole tree.
            if (root != null && aeroFxIgnoreLayer >= 0) SetLayerRecursively(root, aeroFxIgnoreLayer);

            // A tile with nothing built is discarded and retried after 30 s; callers then find
            // ti.root null.
            if (builtBuildings == 0 && madeRoads == 0 && madeParking == 0 && madeStructures == 0)
            {
                Debug.LogWarning("[RENMETO] tile " + ti.id + " built no meshes LOD=" + lodTier +
                    " dupSkip=" + dupSkipped);
                ti.root = null;
                DestroyRoot(root);
                ti.nextTry = Time.realtimeSinceStartup + 30f;
                yield break;
            }
            Debug.Log("[RENMETO] tile " + ti.id + " built LOD=" + lodTier +
                " blds=" + builtBuildings +
                " roads=" + madeRoads + "/" + selectedRoadsCount + "(in " + selectedRoads.Count + ")" +
                " parking=" + madeParking + " dupSkip=" + dupSkipped + " [RENMETO-2026-09-12]");

            // The disk cache write runs on the thread pool after the tile is built.
            string saveId = ti.id;
            // Copied into locals so the worker thread never touches the TileInfo.
            string saveJson = ti.pendingCacheJson;
            // Cleared before queuing so later builds of this tile don't write the same payload
            // again.
            ti.pendingCacheJson = null; // release before the deferred save runs
            // Payloads of 50 characters or fewer are not written to disk.
            if (!string.IsNullOrEmpty(saveJson) && saveJson.Length > 50)
            {
                try
                {
                    ThreadPool.QueueUserWorkItem(delegate(object a)
                    {
                        // Runs on the thread pool; errors in the disk write are swallowed.
                        try { RENMETO.Data.TileCache.Put(saveId, saveJson); }
                        catch { }
                    });
                }
                catch { }
            }
        }

    }
}
