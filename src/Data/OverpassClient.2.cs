using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RENMETO.Core;
using RENMETO.Roads;
using System.Threading.Tasks;

namespace RENMETO.Data
{
    /// <summary>
    /// All state is static and shared by every tile fetch. requestGeneration works as a
    /// cancellation epoch: each coroutine captures it at start and quits after any yield once
    /// CancelRequests has bumped it.
    /// </summary>
    public static class OverpassClient
    {
        private static string defaultUrl = "https://overpass-api.de/api/interpreter";
        /// <summary>
        /// Rotated per request through nextEndpoint. Only maxEndpointAttempts entries are tried per
        /// request, so with 4 URLs and 2 attempts, call 0 tries entries 0 and 1, call 1 tries 1 and
        /// 2, and so on.
        /// </summary>
        private static string[] endpointUrls = new string[] {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
            "http://overpass-api.de/api/interpreter"
        };
        /// <summary>
        /// Per-tile earliest time of the next network attempt, in realtimeSinceStartup seconds.
        /// Before then, the tile is served from stale cache only.
        /// </summary>
        private static Dictionary<string, float> failUntil = new Dictionary<string, float>();
        /// <summary>
        /// Per-endpoint cool-down: a URL that failed is skipped for 60 s by later requests.
        /// </summary>
        private static Dictionary<string, float> endpointFailUntil = new Dictionary<string, float>();
        /// <summary>
        /// Global backoff time. While it is in the future, FetchTile skips Overpass and goes
        /// straight to the OSM API fallback.
        /// </summary>
        private static float offlineUntil = 0f;
        private static float lastErrorLog = -999f;
        private static string lastEndpointError = "";
        /// <summary>
        /// Consecutive Overpass failures. It ramps offlineUntil, drops by one on each Overpass
        /// success, and resets to zero when the OSM fallback succeeds.
        /// </summary>
        private static int consecFails = 0;
        /// <summary>
        /// Count of fetches currently inside the endpoint loop, capped at maxConcurrent. It is
        /// clamped at zero because CancelRequests zeroes it while older coroutines may still
        /// decrement it.
        /// </summary>
        private static int activeReqs = 0;
        private static float lastRequestEnd = -999f;
        private static int requestGeneration = 0;
        private static int nextEndpoint = 0;
        /// <summary>
        /// Live requests kept so that CancelRequests can abort them. Each request is removed again
        /// once its send completes.
        /// </summary>
        private static List<UnityWebRequest> activeRequests = new List<UnityWebRequest>();
        private const int maxConcurrent = 3;
        /// <summary>
        /// Longer than the 25 s server-side query timeout in BuildQuery, so the server can report
        /// its own timeout before the client gives up.
        /// </summary>
        private const int requestTimeoutSeconds = 40;
        private const int maxEndpointAttempts = 2;

        public static bool IsOffline { get { return Time.realtimeSinceStartup < offlineUntil; } }

        /// <summary>
        /// Bumping the generation makes every in-flight coroutine exit at its next check. Aborted
        /// requests still return from SendWebRequest, and their coroutines then dispose them on the
        /// generation mismatch. All backoff state is cleared, so the next fetch hits the network
        /// immediately.
        /// </summary>
        public static void CancelRequests()
        {
            requestGeneration++;
            foreach (var r in activeRequests) { try { r.Abort(); } catch { } }
            activeRequests.Clear();
            activeReqs = 0;
            offlineUntil = 0f;
            consecFails = 0;
            failUntil.Clear();
            endpointFailUntil.Clear();
        }

        public static string GetUrl()
        {
            try { return defaultUrl; } catch { }
            return defaultUrl;
        }

        public static string BuildQuery(double minLat, double minLon, double maxLat, double maxLon)
        {
            // Only query the three element types the renderer draws (buildings, rendered
            // highways, parking lots), with geometry inline via "out tags geom;".
            string bbox = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}", minLat, minLon, maxLat, maxLon);
            // The "{{bbox}}" token inside the literal becomes the formatted box via Replace, not
            // string.Format. The bbox order here is south,west,north,east (minLat first), unlike
            // the OSM API order in FetchOsmMap.
            return "[out:json][timeout:25];(way[\"building\"]({{bbox}});way[\"highway\"]({{bbox}});way[\"amenity\"=\"parking\"]({{bbox}}););out tags geom;"
                .Replace("{{bbox}}", bbox);
        }

        /// <summary>
        /// Returns true only for amenity=parking ways without a highway tag. A missing or empty
        /// parking=* value counts as a surface lot, so an untagged lot is kept. Comparison is
        /// case-insensitive.
        /// </summary>
        private static bool IsRenderableParking(Dictionary<string, string> tags)
        {
            if (tags == null) return false;
            string amenity;
            if (!tags.TryGetValue("amenity", out amenity) || amenity != "parking") return false;
            // Manual renderer collides on exact primary tags. Keep only surface parking
            // lots that have footprints and can exist in KSP terrain.
            if (tags.ContainsKey("highway")) return false;
            string parking;
            if (!tags.TryGetValue("parking", out parking) || string.IsNullOrEmpty(parking)) return true;
            parking = parking.ToLowerInvariant();
            return parking != "underground" &&
                   parking != "multi-storey" &&
                   parking != "rooftop" &&
                   parking != "street_side" &&
                   parking != "layby" &&
                   parking != "shoulder";
        }

        /// <summary>
        /// Delivers exactly one callback per call unless a cancellation intervenes. After a cancel,
        /// it either returns silently or calls back with (null, null), depending on where it was
        /// waiting. Order of sources: fresh cache, then Overpass, then the OSM API, then stale
        /// cache. freshCallback fires only for data fetched from the network, never for cache hits.
        /// </summary>
        public static IEnumerator FetchTile(double centerLat, double centerLon, double halfSizeM,
            Action<string, ParsedTile> callback, bool refresh = false, Action<string> freshCallback = null)
        {
            // Captured once. Every later "generation != requestGeneration" check compares against
            // this value.
            int generation = requestGeneration;

            // --- compute bounding box ---
            CoordinateConverter.GetBoundingBox(centerLat, centerLon, halfSizeM,
                out double minLat, out double minLon, out double maxLat, out double maxLon);

            // The id uses the full side length (twice halfSizeM), so the same center with a
            // different size is a separate cache entry.
            string tileId = TileCache.TileId(centerLat, centerLon, halfSizeM * 2);

            // --- memory / disk cache check ---
            if (!refresh && TileCache.TryGet(tileId, out var cached))
            {
                ParsedTile pt = null;
                yield return ParseBackground(cached, tileId, centerLat, centerLon, p => pt = p, generation);
                if (generation != requestGeneration) yield break;
                if (callback != null) callback(cached, pt);
                yield break;
            }

            // --- check failure backoff ---
            float now = Time.realtimeSinceStartup;
            // Per-tile backoff goes straight to stale cache without trying the OSM API. Only the
            // global offline backoff below attempts the fallback.
            if (failUntil.TryGetValue(tileId, out float fu) && now < fu)
            {
                yield return UseStaleCache(tileId, centerLat, centerLon, callback, generation);
                yield break;
            }

            // --- offline backoff: skip new requests while endpoint is down ---
            if (now < offlineUntil)
            {
                // A successful OSM fetch during the offline window clears the global backoff, so
                // later tiles go back to Overpass at once.
                bool osmSuccessDuringBackoff = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (osmRaw, osmParsed) => {
                    osmSuccessDuringBackoff = osmParsed != null;
                    if (osmSuccessDuringBackoff && callback != null) callback(osmRaw, osmParsed);
                }, freshCallback, generation);
                if (generation != requestGeneration) yield break;
                if (osmSuccessDuringBackoff)
                {
                    consecFails = 0;
                    offlineUntil = 0f;
                    failUntil.Remove(tileId);
                    yield break;
                }
                yield return UseStaleCache(tileId, centerLat, centerLon, callback, generation);
                yield break;
            }

            // --- concurrency throttle: limited concurrent requests, plus min gap ---
            while (activeReqs >= maxConcurrent)
            {
                // Polls every frame until a slot frees. A cancel during the wait still answers
                // with (null, null) so the caller is not left waiting.
                if (generation != requestGeneration) { if (callback != null) callback(null, null); yield break; } else yield return null;
            }
            float gap = Time.realtimeSinceStartup - lastRequestEnd;
            // Enforces at least 0.5 s between the end of one request and the start of the next.
            // For example, 0.2 s after the last end it waits 0.3 s.
            if (gap < 0.5f) yield return new WaitForSeconds(0.5f - gap);
            if (generation != requestGeneration) { if (callback != null) callback(null, null); yield break; }
            // The slot is taken before the endpoint loop and released right after it, on every
            // path, because no exit lies between the two points.
            activeReqs++;
            string query = BuildQuery(minLat, minLon, maxLat, maxLon);
            UnityWebRequest www = null;
            string usedEndpoint = GetUrl();

            // Try endpoints in a rotating order.
            string[] endpoints = endpointUrls;
            // Advanced once per fetch, not per attempt, so concurrent fetches start on different
            // servers.
            int firstEndpoint = (nextEndpoint++) % endpoints.Length;
            int attemptCount = Math.Min(maxEndpointAttempts, endpoints.Length);
            for (int epAttempt = 0; epAttempt < attemptCount; epAttempt++)
            {
                bool finished = false;
                UnityWebRequest tmp = null;
                usedEndpoint = endpoints[(firstEndpoint + epAttempt) % endpoints.Length];
                float deadSince;
                // When every candidate is cooling down, no attempt runs, www stays null, and the
                // request follows the "no endpoint" path below.
                if (endpointFailUntil.TryGetValue(usedEndpoint, out deadSince) && Time.realtimeSinceStartup < deadSince)
                    continue; // skip endpoints that recently failed
                // MakeRequestAttempt is a local function that captures query. The finished flag
                // guards the hand-off in case the nested iterator returns before onDone runs.
                yield return MakeRequestAttempt(usedEndpoint, r => { tmp = r; finished = true; });
                while (!finished) yield return null;
                www = tmp;
                if (generation != requestGeneration)
                {
                    try { if (www != null) www.Dispose(); } catch { }
                    www = null;
                    break;
                }
                if (www != null && !www.isNetworkError && !www.isHttpError)
                {
                    endpointFailUntil.Remove(usedEndpoint);
                    break;
                }
                // Any failure, HTTP or network, puts the URL on a 60 s cool-down, including a 429
                // from that server.
                endpointFailUntil[usedEndpoint] = Time.realtimeSinceStartup + 60f;
                try
                {
                    if (www != null)
                        lastEndpointError = usedEndpoint + " code=" + ((int)www.responseCode).ToString() + " err=" + www.error;
                    else
                        lastEndpointError = usedEndpoint + " no response";
                }
                catch { }
                // Failed responses are disposed only between attempts. The last failure is kept so
                // its status code and Retry-After can be inspected below.
                if (www != null && epAttempt + 1 < attemptCount)
                {
                    try { www.Dispose(); } catch { }
                    www = null;
                }
            }

            // t is the shared timestamp for all backoff deadlines set from here on.
            float t = Time.realtimeSinceStartup;
            activeReqs--;
            lastRequestEnd = t;
            if (activeReqs < 0) activeReqs = 0;
            if (generation != requestGeneration)
            {
                try { if (www != null) www.Dispose(); } catch { }
                if (callback != null) callback(null, null);
                yield break;
            }

            // Reached when every attempted or skipped endpoint gave no response object. Per-tile
            // backoff is 60–80 s with jitter, so many tiles do not retry in lockstep, and the
            // global offline window is 30 s.
            if (www == null)
            {
                // No endpoint accepted the request (all DNS/connect fail).
                // Try public HTTP map data first; only then use legacy local cache.
                failUntil[tileId] = t + 60f + UnityEngine.Random.Range(0f, 20f);
                offlineUntil = t + 30f;
                // Warning logs are throttled to one every 20 s across all tiles.
                if (t - lastErrorLog > 20f)
                {
                    lastErrorLog = t;
                    Debug.LogWarning("[RENMETO] no Overpass endpoint completed tile " + tileId + " (" + lastEndpointError + "); using cache");
                }
                bool osmSuccessNoConnection = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (osmRaw, osmParsed) => {
                    osmSuccessNoConnection = osmParsed != null;
                    if (osmSuccessNoConnection && callback != null) callback(osmRaw, osmParsed);
                }, freshCallback, generation);
                if (generation != requestGeneration) yield break;
                if (osmSuccessNoConnection)
                {
                    consecFails = 0;
                    offlineUntil = 0f;
                    failUntil.Remove(tileId);
                    yield break;
                }
                yield return UseStaleCache(tileId, centerLat, centerLon, callback, generation);
                yield break;
            }

            if (www.isNetworkError || www.isHttpError)
            {
                string err = www.error;
                int code = (int)www.responseCode;

                // 429 Too Many Requests: honor Retry-After with jitter
                // instead of hammering the server with retries.
                if (code == 429)
                {
                    // Retry-After is parsed as seconds only. An HTTP-date or a missing value falls
                    // back to 60 s. For example, "30" gives a per-tile backoff of 35–50 s, and the
                    // global pause is capped at 90 s.
                    string retryAfter = www.GetResponseHeader("Retry-After");
                    float wait = 60f;
                    float retrySeconds;
                    if (!string.IsNullOrEmpty(retryAfter) && float.TryParse(retryAfter, out retrySeconds))
                        wait = retrySeconds;
                    float backoff = wait + UnityEngine.Random.Range(5f, 20f);
                    failUntil[tileId] = t + backoff;
                    offlineUntil = t + Math.Min(backoff, 90f);
                    consecFails++;
                    if (t - lastErrorLog > 15f)
                    {
                        lastErrorLog = t;
                        Debug.LogWarning("[RENMETO] overpass 429 Too Many Requests url=" + usedEndpoint + " Retry-After=" + retryAfter +
                            " backing off " + backoff.ToString("F0") + "s fails=" + consecFails);
                        ScreenMessages.PostScreenMessage("[RENMETO] Overpass rate-limited (429) pausing " + backoff.ToString("F0") + "s",
                            5f, ScreenMessageStyle.UPPER_CENTER);
                    }
                }
                else
                {
                    // Code 0 with this message means no HTTP status was received, so the message
                    // is replaced with a more useful one for the log.
                    if (code == 0 && err != null && err.Contains("Cannot connect"))
                        err = "Cannot connect to " + usedEndpoint + " (offline/firewall? TLS issue)";

                    // General failure: back off before trying this tile again.
                    failUntil[tileId] = t + 60f + UnityEngine.Random.Range(0f, 20f);

                    // Offline/firewall detection: consecutive failures ramp the global backoff
                    // so we stop spamming while the endpoint is unreachable.
                    consecFails++;
                    // Ramp: the 3rd and 4th consecutive failures pause all Overpass requests for
                    // 20 s, and the 5th onward for 45 s. One or two failures set no global pause.
                    if (consecFails >= 5)
                        offlineUntil = t + 45f;
                    else if (consecFails >= 3)
                        offlineUntil = t + 20f;

                    if (t - lastErrorLog > 20f)
                    {
                        lastErrorLog = t;
                        float remaining = offlineUntil - t;
                        if (remaining < 0f) remaining = 0f;
                        Debug.LogWarning("[RENMETO] overpass error " + err + " code " + code + " url=" + usedEndpoint +
                            " - backing off " + remaining.ToString("F0") + "s. fails=" + consecFails);
                    }
                }
                // Disposed before the fallback because only err, code and the endpoint are needed
                // after this point.
                try { www.Dispose(); } catch { }
                bool osmSuccessHttpError = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (osmRaw, osmParsed) => {
                    osmSuccessHttpError = osmParsed != null;
                    if (osmSuccessHttpError && callback != null) callback(osmRaw, osmParsed);
                }, freshCallback, generation);
                if (generation != requestGeneration) yield break;
                if (osmSuccessHttpError)
                {
                    consecFails = 0;
                    offlineUntil = 0f;
                    failUntil.Remove(tileId);
                    yield break;
                }
                yield return UseStaleCache(tileId, centerLat, centerLon, callback, generation);
                yield break;
            }

            // success decays the consecutive failure counter
            consecFails = Math.Max(0, consecFails - 1);
            failUntil.Remove(tileId);

            // --- valid response ---
            string raw = www.downloadHandler.text;
            try { www.Dispose(); } catch { }

            // Bodies under 20 characters cannot hold a usable Overpass reply, so they are treated
            // like a failure. The tile is backed off for 60 s and the OSM fallback is tried.
            if (string.IsNullOrEmpty(raw) || raw.Length < 20)
            {
                failUntil[tileId] = t + 60f;
                bool osmSuccessEmpty = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (osmRaw, osmParsed) => {
                    osmSuccessEmpty = osmParsed != null;
                    if (osmSuccessEmpty && callback != null) callback(osmRaw, osmParsed);
                }, freshCallback, generation);
                if (generation != requestGeneration) yield break;
                if (osmSuccessEmpty)
                {
                    consecFails = 0;
                    offlineUntil = 0f;
                    failUntil.Remove(tileId);
                    yield break;
                }
                yield return UseStaleCache(tileId, centerLat, centerLon, callback, generation);
                yield break;
            }

            // --- cache the response in memory ---
            TileCache.PutMemory(tileId, raw);

            // --- parse on background thread with safety ---
            ParsedTile parsed = null;
            yield return ParseBackground(raw, tileId, centerLat, centerLon, p => parsed = p, generation);
            if (generation != requestGeneration) yield break;

            // The generation is rechecked after freshCallback because that callback may itself
            // trigger CancelRequests.
            if (freshCallback != null) freshCallback(raw);
            if (generation != requestGeneration) yield break;

            if (callback != null) callback(raw, parsed);

            IEnumerator MakeRequestAttempt(string url, Action<UnityWebRequest> onDone)
            {
                // The query is sent as a form-encoded POST field "data", which avoids URL length
                // limits on large queries.
                var req = new UnityWebRequest(url, "POST");
                byte[] body = System.Text.Encoding.UTF8.GetBytes("data=" + UnityWebRequest.EscapeURL(query));
                req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                req.SetRequestHeader("Accept", "application/json");
                req.SetRequestHeader("User-Agent", "RENMETO-KSP/1.0 (Sol)");
                req.timeout = requestTimeoutSeconds;
                activeRequests.Add(req);
                // Aborted or timed-out requests still resume here, so the request is always
                // removed from activeRequests and onDone always runs.
                yield return req.SendWebRequest();
                activeRequests.Remove(req);
                onDone(req);
            }
        }

        // Background parse with safety we NEVER block the KSP physics thread.
        // (Task.Result and spin-wait both block the main thread, so we yield instead.)
        // Has a hard 20s timeout: if the thread is still not done we abandon the wait
        // (the thread keeps running) to keep the game responsive.
        private static IEnumerator ParseBackground(string raw, string tileId, double cLat, double cLon,
            Action<ParsedTile> done, int generation)
        {
            // Calls done(null) on empty input or when the task cannot be started. On cancellation
            // it returns without calling done, so callers must recheck the generation rather than
            // rely on the result.
            if (generation != requestGeneration) yield break;
            if (string.IsNullOrEmpty(raw)) { if (done != null) done(null); yield break; }
            // Exceptions are swallowed inside the task, so a parse failure becomes a null result
            // instead of a faulted task.
            Func<ParsedTile> parse = () => { try { return ParseData(raw, tileId, cLat, cLon); } catch { return null; } };
            Task<ParsedTile> task = null;
            try { task = Task.Run(parse); } catch { }
            if (task == null) { if (done != null) done(null); yield break; }
            float pt0 = Time.realtimeSinceStartup;
            while (!task.IsCompleted)
            {
                if (generation != requestGeneration) yield break;
                // After 20 s the wait is abandoned and null is reported. The task keeps running
                // and its result is dropped.
                if (Time.realtimeSinceStartup - pt0 >= 20f)
                {
                    Debug.LogWarning("[RENMETO] background parse timed out for tile " + tileId + " after 20s; discarding");
                    if (done != null) done(null);
                    yield break;
                }
                yield return null;
            }
            if (generation != requestGeneration) yield break;
            ParsedTile result = null;
            try { result = task.Result; } catch { }
            if (done != null) done(result);
        }

        // When every request for the tile is backed off/offline, serve the best stale
        // cached data instead of wiping the tile or waiting on the network.
        private static IEnumerator UseStaleCache(string tileId, double centerLat, double centerLon,
            Action<string, ParsedTile> callback, int generation)
        {
            if (generation != requestGeneration) yield break;
            // A stale hit is parsed the same way as a fresh one. With no stale data, the caller
            // gets (null, null) and decides how to handle the empty tile.
            if (TileCache.TryGetStale(tileId, out var cached))
            {
                ParsedTile pt = null;
                yield return ParseBackground(cached, tileId, centerLat, centerLon, p => pt = p, generation);
                if (generation != requestGeneration) yield break;
                if (callback != null) callback(cached, pt);
            }
            else
            {
                if (callback != null) callback(null, null);
            }
        }

        /// <summary>
        /// Reports only on success, through callback, and returns silently on any failure. The
        /// callers detect success by a non-null parsed value in their own lambda. Replies that are
        /// too short or contain an &lt;error element count as failure.
        /// </summary>
        private static IEnumerator FetchOsmMap(double minLat, double minLon, double maxLat, double maxLon,
            string tileId, double centerLat, double centerLon,
            Action<string, ParsedTile> callback, Action<string> freshCallback, int generation)
        {
            // OSM API v0.6 /map bbox is "left,bottom,right,top" (min lon, min lat, max lon, max lat).
            string bbox = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}", minLon, minLat, maxLon, maxLat);
            string url = "https://api.openstreetmap.org/api/0.6/map?bbox=" + UnityWebRequest.EscapeURL(bbox);

            var req = UnityWebRequest.Get(url);
            req.downloadHandler = new DownloadHandlerBuffer();
            // Use system CA validation for OSM; do not disable HTTPS certificate checks.
            req.SetRequestHeader("Accept", "application/xml");
            req.SetRequestHeader("User-Agent", "RENMETO-KSP/1.0 (Sol)");
            req.timeout = requestTimeoutSeconds;

            activeRequests.Add(req);
            yield return req.SendWebRequest();
            activeRequests.Remove(req);

            // The generation is checked before the status so that a cancelled request is never
            // parsed.
            if (generation != requestGeneration)
            {
                try { req.Dispose(); } catch { }
                yield break;
            }

            if (req.isNetworkError || req.isHttpError)
            {
                try { req.Dispose(); } catch { }
                yield break;
            }

            string xml = req.downloadHandler.text;
            try { req.Dispose(); } catch { }

            if (string.IsNullOrEmpty(xml) || xml.Length < 20) yield break;
            if (xml.IndexOf("<error", StringComparison.OrdinalIgnoreCase) >= 0) yield break;

            ParsedTile parsed = null;
            yield return ParseBackground(xml, tileId, centerLat, centerLon, p => parsed = p, generation);

            // If a new generation took over while we were parsing this response,
            // abandon it so the stale tile cant overwrite the current one.
            if (generation != requestGeneration) yield break;
            if (parsed == null) yield break;
            // Empty results are not cached, so a later fetch retries the network. The caller still
            // gets the non-null parsed tile, with raw set to null.
            bool hasContent = parsed.buildings.Count > 0 || parsed.roads.Count > 0 || parsed.parkingLots.Count > 0;
            if (hasContent) TileCache.PutMemory(tileId, xml);
            Debug.Log("[RENMETO] OSM map fallback tile " + tileId + " blds=" + parsed.buildings.Count + " roads=" + parsed.roads.Count);

            if (freshCallback != null) freshCallback(xml);
            if (generation != requestGeneration) yield break;
            if (callback != null) callback(hasContent ? xml : null, parsed);
        }

        // Overpass JSON Parser (fast + dependency free)
        // Only background threads call this
        // Auto-detects Overpass JSON `out tags geom` uses geometry arrays
        // and Overpass XML (fallback) uses nodeposition lookup.

        private static ParsedTile ParseData(string raw, string tileId, double cLat, double cLon)
        {
            // XML comes only from the OSM API fallback, and JSON from Overpass. Detection is by
            // the first non-space character being "<".
            if (!string.IsNullOrEmpty(raw) && raw.TrimStart().StartsWith("<"))
                return ParseOsmXml(raw, tileId, cLat, cLon);
            return ParseJson(raw, tileId, cLat, cLon);
        }

        /// <summary>
        /// Returns null on malformed XML. ParseJson instead returns an empty tile on failure, and
        /// FetchOsmMap treats null as a failed fallback.
        /// </summary>
        private static ParsedTile ParseOsmXml(string xml, string tileId, double cLat, double cLon)
        {
            var pt = new ParsedTile { tileId = tileId, centerLat = cLat, centerLon = cLon };
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(xml);
                var nodePos = new Dictionary<long, double[]>();
                var renderedParking = new HashSet<long>();
                // All node positions are collected first because OSM XML lists ways after nodes
                // and references nodes by id.
                foreach (System.Xml.XmlNode node in doc.SelectNodes("/osm/node"))
                {
                    long id;
                    double lat, lon;
                    if (long.TryParse(GetXmlAttr(node, "id"), out id) &&
                        double.TryParse(GetXmlAttr(node, "lat"), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out lat) &&
                        double.TryParse(GetXmlAttr(node, "lon"), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out lon))
                    {
                        nodePos[id] = new[] { lat, lon };
                    }
                }

                foreach (System.Xml.XmlNode way in doc.SelectNodes("/osm/way"))
                {
                    long id;
                    if (!long.TryParse(GetXmlAttr(way, "id"), out id)) continue;
                    var tags = new Dictionary<string, string>();
                    foreach (System.Xml.XmlNode tag in way.SelectNodes("tag"))
                    {
                        string k = GetXmlAttr(tag, "k");
                        if (!string.IsNullOrEmpty(k)) tags[k] = GetXmlAttr(tag, "v") ?? "";
                    }
                    string amenity; tags.TryGetValue("amenity", out amenity);
                    bool isParking = IsRenderableParking(tags);
                    var points = new List<double[]>();
                    AddOsmWayPoints(points, way, nodePos);

                    // Parking is tested before building, so a lot also tagged building is drawn
                    // once, as parking. A parking way that fails IsRenderableParking can still be
                    // kept as a building.
                    if (isParking)
                    {
                        // The id is recorded even when the lot is dropped for having fewer than 3
                        // resolved points, so a repeated id is never retried.
                        if (renderedParking.Add(id) && points.Count >= 3)
                        {
                            var p = new ParkingData { id = id, tags = tags };
                            p.footprint = points;
                            pt.parkingLots.Add(p);
                        }
                    }
                    else if (tags.ContainsKey("building") && !tags.ContainsKey("building:part"))
                    {
                        if (points.Count >= 3)
                        {
                            var b = new BuildingData { id = id, tags = tags };
                            b.footprint = points;
                            // The first pass parses any explicit height with no type so the
                            // building can be classified. Only when there is no height or
                            // building:levels is the height re-derived from the classified type.
                            float h = OsmTags.ParseHeight(tags, null);
                            string bt = OsmTags.ClassifyBuilding(tags, h);
                            b.buildingType = bt;
                            if (!tags.ContainsKey("height") && !tags.ContainsKey("building:levels"))
                                h = OsmTags.ParseHeight(tags, bt);
                            b.height = h;
                            pt.buildings.Add(b);
                        }
                    }
                    else if (tags.ContainsKey("highway"))
                    {
                        if (points.Count >= 2)
                        {
                            var r = new RoadData { id = id, tags = tags };
                            r.highwayType = tags["highway"];
                            r.points = points;
                            pt.roads.Add(r);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("[RENMETO] OSM map parse fail " + e.Message);
                return null;
            }
            return pt;
        }

        private static void AddOsmWayPoints(List<double[]> points, System.Xml.XmlNode way,
            Dictionary<long, double[]> nodePos)
        {
            foreach (System.Xml.XmlNode nd in way.SelectNodes("nd"))
            {
                long refId;
                double[] pos;
                // Node refs outside the download, or with unparsable ids, are dropped silently.
                // This can leave a way with too few points to be kept.
                if (long.TryParse(GetXmlAttr(nd, "ref"), out refId) && nodePos.TryGetValue(refId, out pos))
                    points.Add(pos);
            }
        }

        private static string GetXmlAttr(System.Xml.XmlNode node, string name)
        {
            if (node == null || node.Attributes == null) return null;
            var attr = node.Attributes[name];
            return attr == null ? null : attr.Value;
        }

        private static ParsedTile ParseJson(string json, string tileId, double cLat, double cLon)
        {
            var pt = new ParsedTile { tileId = tileId, centerLat = cLat, centerLon = cLon };
            if (string.IsNullOrEmpty(json)) return pt;

            try
            {
                OverpassResponse resp = SimpleJsonParse(json);
                if (resp == null || resp.elements == null) return pt;

                // Use Overpass nodes only when the response is not geometry-inline.
                var nodePos = new Dictionary<long, double[]>();
                var renderedParking = new HashSet<long>();
                foreach (var el in resp.elements)
                {
                    // Nodes at latitude exactly 0 are left out of the lookup. With "out tags
                    // geom", node elements are normally absent anyway.
                    if (el.type == "node" && el.lat != 0)
                        nodePos[el.id] = new[] { el.lat, el.lon };
                }

                foreach (var el in resp.elements)
                {
                    string amenity = el.tags != null && el.tags.ContainsKey("amenity") ? el.tags["amenity"] : "none";
                    bool isParking = el.type == "way" && IsRenderableParking(el.tags);
                    if (isParking)
                    {
                        // Dedupes parking ids appearing more than once in the reply. The first
                        // occurrence wins even if it yields no footprint.
                        if (renderedParking.Add(el.id))
                        {
                            var p = new ParkingData { id = el.id, tags = el.tags };
                            // Footprint sources in order of fidelity: inline geometry, then node
                            // refs, then bounding box. A lot with two or fewer geometry points
                            // falls through to the next source.
                            if (el.geometry != null && el.geometry.Count > 2)
                            {
                                foreach (var g in el.geometry) p.footprint.Add(new[] { g.lat, g.lon });
                            }
                            else if (el.nodes != null && el.nodes.Count > 2)
                            {
                                foreach (var n in el.nodes) if (nodePos.TryGetValue(n, out var np)) p.footprint.Add(np);
                            }
                            else if (el.bounds != null)
                            {
                                AddBoundsFootprint(p.footprint, el.bounds);
                            }
                            if (p.footprint.Count >= 3) pt.parkingLots.Add(p);
                        }
                    }
                    else if (el.tags != null && el.tags.ContainsKey("building") && !el.tags.ContainsKey("building:part"))
                    {
                        // Only ways and relations become buildings. Tagged nodes are ignored.
                        if (el.type == "way" || el.type == "relation")
                        {
                            var b = new BuildingData { id = el.id, tags = el.tags };
                            if (el.geometry != null && el.geometry.Count > 2)
                                foreach (var g in el.geometry) b.footprint.Add(new[] { g.lat, g.lon });
                            else if (el.nodes != null && el.nodes.Count > 2)
                                foreach (var n in el.nodes) if (nodePos.TryGetValue(n, out var np)) b.footprint.Add(np);
                            // The fallbacks stack: bounds are tried when the list has fewer than 3
                            // points, then the center when it is still short. Partially resolved
                            // node refs may leave points that the fallback points are appended to.
                            if (b.footprint.Count < 3 && el.bounds != null)
                                AddBoundsFootprint(b.footprint, el.bounds);
                            if (b.footprint.Count < 3 && el.center != null)
                                AddCenterFootprint(b.footprint, el.center, b.id);
                            if (b.footprint.Count >= 3)
                            {
                                float h = OsmTags.ParseHeight(b.tags, null);
                                string bt = OsmTags.ClassifyBuilding(b.tags, h);
                                b.buildingType = bt;
                                if (b.tags != null && !b.tags.ContainsKey("height") && !b.tags.ContainsKey("building:levels"))
                                    h = OsmTags.ParseHeight(b.tags, bt);
                                b.height = h;
                                pt.buildings.Add(b);
                            }
                        }
                    }
                    else if (el.tags != null && el.tags.ContainsKey("highway") && el.type == "way")
                    {
                        var r = new RoadData { id = el.id, tags = el.tags };
                        r.highwayType = el.tags["highway"];
                        if (el.geometry != null && el.geometry.Count >= 2)
                            foreach (var g in el.geometry) r.points.Add(new[] { g.lat, g.lon });
                        else if (el.nodes != null && el.nodes.Count >= 2)
                            foreach (var n in el.nodes) if (nodePos.TryGetValue(n, out var np)) r.points.Add(np);
                        // Roads need only 2 points, so a single resolved node still falls back to
                        // bounds or center.
                        if (r.points.Count < 2 && el.bounds != null)
                            AddBoundsLine(r.points, el.bounds);
                        if (r.points.Count < 2 && el.center != null)
                            AddCenterLine(r.points, el.center, r.id);
                        if (r.points.Count >= 2) pt.roads.Add(r);
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] parse fail " + e.Message); }
            return pt;
        }

        /// <summary>
        /// Counter-clockwise in lat/lon order, starting at the south-west corner.
        /// </summary>
        private static void AddBoundsFootprint(List<double[]> points, OsmBounds bounds)
        {
            if (bounds == null) return;
            points.Add(new[] { bounds.minlat, bounds.minlon });
            points.Add(new[] { bounds.minlat, bounds.maxlon });
            points.Add(new[] { bounds.maxlat, bounds.maxlon });
            points.Add(new[] { bounds.maxlat, bounds.minlon });
        }

        private static void AddCenterFootprint(List<double[]> points, OsmCenter center, long id)
        {
            if (center == null) return;
            // Nodeless ways still contain useful geometry, but without nodes() or
            // geometry() the only coordinate available is the way center. Convert
            // that center into a small local polygon so these objects are not
            // dropped from the rendered RENMETO/KSC world.
            double halfWidthMeters = 10.0 + (Math.Abs(id % 4) * 4.0);
            double halfHeightMeters = 8.0 + (Math.Abs(id % 3) * 3.0);
            double latStep = halfHeightMeters / CoordinateConverter.LatitudeMetersPerDegree;
            // Metres per degree of longitude shrink with latitude, so the step is computed at the
            // center latitude.
            double lonStep = halfWidthMeters / CoordinateConverter.LongitudeMetersPerDegree(center.lat);
            points.Add(new[] { center.lat - latStep, center.lon - lonStep });
            points.Add(new[] { center.lat - latStep, center.lon + lonStep });
            points.Add(new[] { center.lat + latStep, center.lon + lonStep });
            points.Add(new[] { center.lat + latStep, center.lon - lonStep });
        }

        private static void AddBoundsLine(List<double[]> points, OsmBounds bounds)
        {
            if (bounds == null) return;
            double midLat = (bounds.minlat + bounds.maxlat) * 0.5;
            double midLon = (bounds.minlon + bounds.maxlon) * 0.5;
            // The line runs through the box middle along its longer side, measured in degrees, not
            // metres.
            if (Math.Abs(bounds.maxlat - bounds.minlat) >= Math.Abs(bounds.maxlon - bounds.minlon))
            {
                points.Add(new[] { bounds.minlat, midLon });
                points.Add(new[] { bounds.maxlat, midLon });
            }
            else
            {
                points.Add(new[] { midLat, bounds.minlon });
                points.Add(new[] { midLat, bounds.maxlon });
            }
        }

        private static void AddCenterLine(List<double[]> points, OsmCenter center, long id)
        {
            if (center == null) return;
            // Match the heuristic used for building ways: the center is an
            // anchor, not a full OSM polyline. Keeping the synthetic line small
            // limits distortion while still making the way visible.
            double halfSpanDegrees = 0.00008 + (Math.Abs(id % 3) * 0.00003);
            if ((id & 1L) == 0)
            {
                points.Add(new[] { center.lat - halfSpanDegrees, center.lon });
                points.Add(new[] { center.lat + halfSpanDegrees, center.lon });
            }
            else
            {
                points.Add(new[] { center.lat, center.lon - halfSpanDegrees });
                points.Add(new[] { center.lat, center.lon + halfSpanDegrees });
            }
        }

        private static OverpassResponse SimpleJsonParse(string json)
        {
            // try Unity JsonUtility first ONLY if it parsed into actual data
            // (otherwise fall back to the mini parser which handles the Overpass JSON format)
            try
            {
                // The result is accepted only if at least one element has non-empty tags.
                // JsonUtility does not fill Dictionary fields, so Overpass replies normally reach
                // the mini parser.
                var r = JsonUtility.FromJson<OverpassResponse>(json);
                if (r != null && r.elements != null)
                {
                    foreach (var e in r.elements)
                        if (e != null && e.tags != null && e.tags.Count > 0)
                            return r;
                }
            }
            catch { }
            // fall back to the detailed mini parser
            return MiniJsonParse(json);
        }

        private static OverpassResponse MiniJsonParse(string json)
        {
            var resp = new OverpassResponse();
            resp.elements = new List<OsmElement>();
            try
            {
                // Finds the elements array and splits it into top-level objects by counting
                // braces. Any text after the last "]" in the document is excluded.
                int elsStart = json.IndexOf("\"elements\"");
                if (elsStart < 0) return resp;
                int arrStart = json.IndexOf('[', elsStart);
                int arrEnd = json.LastIndexOf(']');
                if (arrStart < 0 || arrEnd < 0) return resp;

                string inner = json.Substring(arrStart, arrEnd - arrStart);
                int depth = 0;
                int objStart = -1;
                for (int i = 0; i < inner.Length; i++)
                {
                    char ch = inner[i];
                    if (ch == '{') { if (depth == 0) objStart = i; depth++; }
                    else if (ch == '}')
                    {
                        depth--;
                        if (depth == 0 && objStart >= 0)
                        {
                            // Each object at depth 0 is parsed on its own. A null from
                            // ParseElement is skipped, but ParseElement always returns an element.
                            string obj = inner.Substring(objStart, i - objStart + 1);
                            var el = ParseElement(obj);
                            if (el != null) resp.elements.Add(el);
                            objStart = -1;
                        }
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] mini parse " + e.Message); }
            return resp;
        }

        /// <summary>
        /// Any exception leaves a partially filled element, which is still returned. Fields that
        /// fail to parse keep their defaults, such as id 0 and lat 0.
        /// </summary>
        private static OsmElement ParseElement(string s)
        {
            var el = new OsmElement();
            el.tags = new Dictionary<string, string>();
            try
            {
                el.type = ExtractString(s, "\"type\"");
                string idStr = ExtractRaw(s, "\"id\"");
                long lvalue;
                if (long.TryParse(idStr, out lvalue)) el.id = lvalue;

                string latStr = ExtractRaw(s, "\"lat\"");
                string lonStr = ExtractRaw(s, "\"lon\"");
                if (double.TryParse(latStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double dval)) el.lat = dval;
                if (double.TryParse(lonStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double dval2)) el.lon = dval2;

                // Sub-objects are sliced out before their keys are read, so their "lat"/"lon" are
                // not confused with the element's other fields.
                int centerIdx = s.IndexOf("\"center\"");
                if (centerIdx >= 0)
                {
                    int cStart = s.IndexOf('{', centerIdx);
                    int cEnd = FindMatching(s, cStart);
                    if (cStart >= 0 && cEnd > cStart)
                    {
                        string cs = s.Substring(cStart, cEnd - cStart + 1);
                        var center = new OsmCenter();
                        if (double.TryParse(ExtractRaw(cs, "\"lat\""), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double clat)) center.lat = clat;
                        if (double.TryParse(ExtractRaw(cs, "\"lon\""), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double clon)) center.lon = clon;
                        el.center = center;
                    }
                }

                int boundsIdx = s.IndexOf("\"bounds\"");
                if (boundsIdx >= 0)
                {
                    int bStart = s.IndexOf('{', boundsIdx);
                    int bEnd = FindMatching(s, bStart);
                    if (bStart >= 0 && bEnd > bStart)
                    {
                        string bs = s.Substring(bStart, bEnd - bStart + 1);
                        var bounds = new OsmBounds();
                        if (double.TryParse(ExtractRaw(bs, "\"minlat\""), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double v)) bounds.minlat = v;
                        if (double.TryParse(ExtractRaw(bs, "\"minlon\""), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out v)) bounds.minlon = v;
                        if (double.TryParse(ExtractRaw(bs, "\"maxlat\""), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out v)) bounds.maxlat = v;
                        if (double.TryParse(ExtractRaw(bs, "\"maxlon\""), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out v)) bounds.maxlon = v;
                        el.bounds = bounds;
                    }
                }

                int tagIdx = s.IndexOf("\"tags\"");
                if (tagIdx >= 0)
                {
                    int bodyStart = s.IndexOf('{', tagIdx);
                    int bodyEnd = FindMatching(s, bodyStart);
                    if (bodyStart >= 0 && bodyEnd > bodyStart)
                    {
                        string body = s.Substring(bodyStart, bodyEnd - bodyStart + 1);
                        ParseTags(body, el.tags);
                    }
                }

                int geomIdx = s.IndexOf("\"geometry\"");
                if (geomIdx >= 0)
                {
                    int gStart = s.IndexOf('[', geomIdx);
                    int gEnd = FindMatchingArray(s, gStart);
                    if (gStart >= 0 && gEnd > gStart)
                    {
                        string arr = s.Substring(gStart, gEnd - gStart + 1);
                        el.geometry = new List<OsmGeometry>();
                        int pos = 0;
                        while (true)
                        {
                            int gi = arr.IndexOf('{', pos);
                            if (gi < 0) break;
                            int ge = FindMatching(arr, gi);
                            if (ge < 0) break;
                            string obj = arr.Substring(gi, ge - gi + 1);
                            var geom = new OsmGeometry();
                            string latS = ExtractRaw(obj, "\"lat\"");
                            string lonS = ExtractRaw(obj, "\"lon\"");
                            if (double.TryParse(latS, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double dv)) geom.lat = dv;
                            if (double.TryParse(lonS, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double dv2)) geom.lon = dv2;
                            el.geometry.Add(geom);
                            pos = ge + 1;
                        }
                    }
                }

                // also support node refs if present
                int nodesIdx = s.IndexOf("\"nodes\"");
                if (nodesIdx >= 0)
                {
                    int nStart = s.IndexOf('[', nodesIdx);
                    // Node ids contain no nested arrays, so the first closing bracket ends the
                    // list.
                    int nEnd = s.IndexOf(']', nStart);
                    if (nStart >= 0 && nEnd > nStart)
                    {
                        string arr = s.Substring(nStart + 1, nEnd - nStart - 1);
                        el.nodes = new List<long>();
                        foreach (var part in arr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            long nid;
                            if (long.TryParse(part.Trim(), out nid)) el.nodes.Add(nid);
                        }
                    }
                }
            }
            catch { }
            return el;
        }

        /// <summary>
        /// Reads the block as alternating quoted key and quoted value pairs. The loop stops at the
        /// first missing quote, keeping the pairs read so far. For duplicate keys, the last value
        /// wins.
        /// </summary>
        private static void ParseTags(string block, Dictionary<string, string> dict)
        {
            int i = 1; // skip outer brace
            while (i < block.Length - 1)
            {
                int q1 = block.IndexOf('"', i);
                if (q1 < 0) break;
                int q2 = block.IndexOf('"', q1 + 1);
                if (q2 < 0) break;
                string key = block.Substring(q1 + 1, q2 - q1 - 1);
                int colon = block.IndexOf(':', q2);
                int q3 = block.IndexOf('"', colon);
                if (q3 < 0) break;
                int q4 = block.IndexOf('"', q3 + 1);
                if (q4 < 0) break;
                string val = block.Substring(q3 + 1, q4 - q3 - 1);
                dict[key] = val;
                i = q4 + 1;
            }
        }

        private static string ExtractString(string s, string key)
        {
            int idx = s.IndexOf(key);
            if (idx < 0) return null;
            int colon = s.IndexOf(':', idx);
            if (colon < 0) return null;
            int q1 = s.IndexOf('"', colon);
            int q2 = s.IndexOf('"', q1 + 1);
            if (q1 < 0 || q2 < 0) return null;
            return s.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Returns the token after the first occurrence of the key, up to the next ',' '}' or ']',
        /// with spaces and quotes trimmed. For example, "id": 123, yields "123". Returns null when
        /// the key is absent.
        /// </summary>
        private static string ExtractRaw(string s, string key)
        {
            int idx = s.IndexOf(key);
            if (idx < 0) return null;
            int colon = s.IndexOf(':', idx) + 1;
            while (colon < s.Length && (s[colon] == ' ' || s[colon] == '\t')) colon++;
            int end = colon;
            while (end < s.Length && s[end] != ',' && s[end] != '}' && s[end] != ']') end++;
            return s.Substring(colon, end - colon).Trim().Trim('\"');
        }

        /// <summary>
        /// Returns the index of the brace that closes the one at open, or -1 when it is unbalanced.
        /// Callers check the result against the start index.
        /// </summary>
        private static int FindMatching(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        private static int FindMatchingArray(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '[') depth++;
                else if (c == ']')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }
    }
}
