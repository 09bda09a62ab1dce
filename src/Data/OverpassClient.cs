/*
 * Fetches OpenStreetMap data for a square tile around a latitude/longitude center and turns it
 * into a ParsedTile holding buildings, roads and parking lots. FetchTile is the coroutine entry
 * point. It tries the tile cache, checks the per-tile and global cooldowns, and waits for a
 * concurrency slot. It then tries the Overpass endpoints in rotation, skipping any that are
 * cooling down. If they all fail, it falls back to the OpenStreetMap map API and then to a stale
 * cache entry. Parsing runs on a background task, which picks XML or JSON from the first non-blank
 * character. All state is static and shared by every request; CancelRequests bumps a generation
 * number that each pending coroutine compares against before going on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using RENMETO.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace RENMETO.Data
{
    /// <summary>
    /// All fields are static, so every tile request shares the same counters, cooldowns and
    /// in-flight list. They are read and written by the coroutine code; the background parse tasks
    /// do not touch them.
    /// </summary>
    public static class OverpassClient
    {
        // Lenient TLS handler. It is only attached when StrictTls is off, and it then accepts any
        // certificate, warning once. With StrictTls on, Unity's default validation is used.
        private sealed class PublicApiCertificateHandler: CertificateHandler
        {
            /// <summary>
            /// The base validation branch is reached only if StrictTls is switched back on after a
            /// request has already been created with this handler, because the handler is attached
            /// only while StrictTls is false. In that branch, an exception from the base call is
            /// treated as a rejected certificate.
            /// </summary>
            protected override bool ValidateCertificate(byte[] certificateData) { if (!StrictTls) { if (!tlsWarned) { tlsWarned = true; UnityEngine.Debug.LogWarning("[RENMETO] TLS 证书校验已关闭(strictTls=false)。若在 settings.cfg 里设 strictTls=true 则只信任系统 CA。"); } return true; } try { return base.ValidateCertificate(certificateData); } catch { return false; } }
        }
        /// <summary>
        /// This flag is static and never reset, so the lenient-TLS warning is logged at most once
        /// for the whole session, not once per request.
        /// </summary>
        static bool tlsWarned = false;
        /// <summary>
        /// Read when each request is built, to decide whether to attach the lenient handler, and
        /// read again inside the handler at validation time.
        /// </summary>
        public static bool StrictTls = true;

        // Builds a bbox around a center, fires an Overpass request, and parses the JSON (or OSM XML).
        // It reads elements of type node and way, with their tags and geometry or nodes, and fills a
        // parsed model with buildings, roads and parking lots. The data is handed back through the callback.

        // Default endpoint. The main overpass-api.de instance has a valid public certificate.
        static string defaultUrl = "https://overpass-api.de/api/interpreter";
        // Overpass instances tried in turn, starting at a rotating index. The first non-error response wins.
        static string[] endpointUrls = new string[]
        {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
        };
        // Tile id -> absolute realtimeSinceStartup until which we won't retry that tile.
        static Dictionary<string, float> failUntil = new Dictionary<string, float>();
        // Per-endpoint cooldown after a failed attempt. The endpoint is skipped for ~60s so the
        // others can cover while it recovers.
        static Dictionary<string, float> endpointFailUntil = new Dictionary<string, float>();
        // Global request pause: after failures, no new request is fired (even for untried tiles) until this time.
        static float offlineUntil = 0f;
        /// <summary>
        /// Time of the last error warning. Starting at -999 lets the first failure log at once;
        /// after that, warnings are throttled to one per 15 or 20 seconds, depending on the path.
        /// </summary>
        static float lastErrorLog = -999f;
        /// <summary>
        /// Only read by the "no Overpass endpoint completed" warning, so that message can name the
        /// last endpoint and why it failed.
        /// </summary>
        static string lastEndpointError = "";
        // Consecutive failure count, used to lengthen the global pause. It drops on a successful Overpass
        // response and resets to 0 when the OSM fallback succeeds.
        static int consecFails = 0;
        // Number of Overpass requests in flight, capped at maxConcurrent so that parallel tile builds
        // don't pile up multi-MB responses.
        const int maxConcurrent = 3;
        /// <summary>
        /// A slot counter, separate from the activeRequests list. It is raised before the spacing
        /// wait and lowered after the endpoint loop, so it can count a request that has no
        /// UnityWebRequest yet.
        /// </summary>
        static int activeReqs = 0;
        /// <summary>
        /// Starts at -999 so the first request has no spacing wait. The stuck-counter self-heal in
        /// FetchTile also uses it to tell how long the client has been idle.
        /// </summary>
        static float lastRequestEnd = -999f;
        // Track all in-flight UnityWebRequests so CancelRequests can Abort() them - without Abort, downloadHandler.text keeps running and piles up memory.
        static List<UnityWebRequest> activeRequests = new List<UnityWebRequest>();
        // Monotonic counter; CancelRequests bumps it and any in-flight coroutine checks the value to know if it's been cancelled.
        static int requestGeneration = 0;
        /// <summary>
        /// Applied to both the Overpass POST and the OSM map GET. It is longer than the 25-second
        /// server-side timeout written into the Overpass query.
        /// </summary>
        const int requestTimeoutSeconds = 40;
        const int maxEndpointAttempts = 2;
        /// <summary>
        /// Incremented once per request that passes the gate. Taken modulo the endpoint count, it
        /// makes successive tiles start at endpoints 0, 1, 2, 0, and so on.
        /// </summary>
        static int nextEndpoint = 0;

        // Abort all in-flight Overpass requests and reset state.
        public static void CancelRequests()
        {
            // The generation is bumped before aborting. When an aborted request finishes and its
            // coroutine resumes, it already sees a mismatched generation and stops.
            requestGeneration++;
            foreach (UnityWebRequest r in activeRequests)
            {
                // Abort makes the pending SendWebRequest complete, so each suspended SendQuery
                // coroutine resumes and hands its request back to FetchTile, which then notices
                // the cancel.
                try { r.Abort(); } catch { }
            }
            activeRequests.Clear();
            // The counter is zeroed here, and coroutines that were mid-request still decrement it
            // on their way out. The clamp after that decrement in FetchTile keeps it from going
            // negative.
            activeReqs = 0;
            // Per-tile backoffs are cleared so tiles can be requested again right after a cancel.
            // The endpoint cooldowns and the global pause (offlineUntil) are kept.
            failUntil.Clear();
        }

        /// <summary>
        /// True while the global pause set after failures is still running; FetchTile then skips
        /// Overpass and goes straight to the OSM map fallback.
        /// </summary>
        public static bool IsOffline { get { return Time.realtimeSinceStartup < offlineUntil; } }
        /// <summary>
        /// Returns the default endpoint. FetchTile uses it only as the starting value of usedUrl,
        /// which the endpoint loop overwrites.
        /// </summary>
        public static string GetUrl()
        {
            try { return defaultUrl; } catch { }
            return defaultUrl;
        }

        /// <summary>
        /// Builds one Overpass QL query for building, highway and amenity=parking ways in the box,
        /// asking for tags and inline geometry. Example: (52.5, 13.4, 52.51, 13.41) gives the bbox
        /// text "52.5,13.4,52.51,13.41". Invariant culture keeps the decimal point a '.' on any
        /// system locale.
        /// </summary>
        public static string BuildQuery(double minLat, double minLon, double maxLat, double maxLon)
        {
            // Overpass QL bbox order is (south, west, north, east). Our method signature is (minLat, minLon, maxLat, maxLon), so here bbox is {minLat, minLon, maxLat, maxLon}.
            string bbox = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                minLat, minLon, maxLat, maxLon);
            // Includes building + highway + amenity=parking, with geometry.
            string q = "[out:json][timeout:25];" +
                       "(way[\"building\"]({{bbox}});way[\"highway\"]({{bbox}});way[\"amenity\"=\"parking\"]({{bbox}}););out tags geom;";
            // The query is built by plain concatenation, not string.Format, so {{bbox}} is literal
            // placeholder text; Replace fills all three occurrences.
            return q.Replace("{{bbox}}", bbox);
        }
        /// <summary>
        /// Decides whether a tag set is a surface parking lot to draw as a footprint. The way must
        /// have amenity=parking and no highway tag, and its parking subtag must be missing, empty
        /// or not one of the excluded kinds.
        /// </summary>
        static bool IsRenderableParking(Dictionary<string, string> tags)
        {
            if (tags == null) return false;
            string amenity;
            if (!tags.TryGetValue("amenity", out amenity) || amenity != "parking") return false;
            // Ways tagged both amenity=parking and highway are not treated as parking lots; the
            // callers then handle them as roads.
            if (tags.ContainsKey("highway")) return false;
            string parking;
            // A missing or empty parking subtag counts as renderable. Otherwise the value is
            // lowercased before comparing, so "Underground" is excluded just like "underground".
            if (!tags.TryGetValue("parking", out parking) || string.IsNullOrEmpty(parking)) return true;
            parking = parking.ToLowerInvariant();
            return parking != "underground" && parking != "multi-storey" && parking != "rooftop"
                && parking != "street_side" && parking != "layby" && parking != "shoulder";
        }

        // Parses on a background task with a 20s watchdog. done receives null when the parse fails or times out.
        static IEnumerator ParseBackground(string raw, string tileId, double cLat, double cLon, Action<ParsedTile> done, int generation)
        {
            // Drop the work if CancelRequests has fired since the request started.
            if (generation != requestGeneration) yield break;
            // Empty input reports null at once, without starting a task.
            if (string.IsNullOrEmpty(raw)) { done?.Invoke(null); yield break; }
            // Exceptions from parsing are caught inside the task and turned into a null result, so
            // the coroutine only ever sees a finished or unfinished task.
            System.Func<ParsedTile> work = () => { try { return ParseData(raw, tileId, cLat, cLon); } catch { return null; } };
            Task<ParsedTile> task = null;
            try { task = Task.Run(work); } catch { /* didn't start */ }
            // If Task.Run itself throws, the caller still gets exactly one null result.
            if (task == null) { done?.Invoke(null); yield break; }
            float t0 = Time.realtimeSinceStartup;
            // Polls once per frame; yield return null resumes on the next frame, so the main
            // thread never blocks on the parse.
            while (!task.IsCompleted)
            {
                // On cancel, the coroutine returns without calling done. Callers re-check the
                // generation after yielding and stop too.
                if (generation != requestGeneration) yield break;
                // The watchdog only stops waiting; the task is not cancelled and keeps running in
                // the background, and its eventual result is discarded.
                if (Time.realtimeSinceStartup - t0 >= 20f)
                {
                    Debug.LogWarning("[RENMETO] background parse timed out for tile " + tileId + " after 20s; discarding");
                    done?.Invoke(null);
                    yield break;
                }
                yield return null;
            }
            // The task may finish in the same frame that a cancel happens, so the generation is
            // checked once more before the result is delivered.
            if (generation != requestGeneration) yield break;
            ParsedTile result = null;
            try { result = task.Result; } catch { /* parse threw */ }
            done?.Invoke(result);
        }

        // Used when a fetch fails. It parses the stale cache entry and passes it to callback, or passes nulls if there is none.
        static IEnumerator UseStaleCache(string tileId, double centerLat, double centerLon, Action<string, ParsedTile> callback, int generation)
        {
            if (generation != requestGeneration) yield break;
            string cached;
            // On a hit, the callback gets the cached raw text even if the parse result is null,
            // for example after a parse timeout.
            if (TileCache.TryGetStale(tileId, out cached))
            {
                ParsedTile pt = null;
                yield return ParseBackground(cached, tileId, centerLat, centerLon, p => pt = p, generation);
                if (generation != requestGeneration) yield break;
                // The generation is re-checked after the background parse, so a cancelled request
                // never delivers stale data.
                callback?.Invoke(cached, pt);
            }
            else
            {
                // (null, null) is the signal that neither fresh nor cached data exists for this
                // tile.
                callback?.Invoke(null, null);
            }
        }

        /// <summary>
        /// Runs on the worker thread started by ParseBackground. It sends XML to ParseOsmXml and
        /// everything else to ParseJson, after first rejecting a JSON payload that carries a server
        /// remark.
        /// </summary>
        static ParsedTile ParseData(string raw, string tileId, double cLat, double cLon)
        {
            // This check runs before format detection. Only Overpass's top-level JSON remark, which
            // follows the elements array, counts; a remark tag on an element, in JSON or in the
            // OSM map API's XML, does not.
            int remarkAt = string.IsNullOrEmpty(raw) ? -1 : raw.LastIndexOf("\"remark\"", StringComparison.OrdinalIgnoreCase);
            // Example: a body ending in ...],"remark":"runtime error..."} has its last "remark"
            // after the last ']', so it is dropped. A remark tag inside an element comes before
            // the closing ']' of the elements array, so it does not match. XML input is excluded
            // by the leading '<' test.
            if (remarkAt >= 0 && remarkAt > raw.LastIndexOf(']') && !raw.TrimStart().StartsWith("<"))
            {
                // Server-side query failure (runtime error / timeout) but HTTP 200; the payload has little/no elements, which would wrongly replace (wipe) previously-rendered detail. Drop it; keep original rendering.
                Debug.LogWarning("[RENMETO] Overpass 返回 remark(服务端查询失败), 丢弃响应: " + tileId);
                return null;
            }
            // The OSM map API answers in XML, which starts with '<' after any leading whitespace;
            // Overpass answers in JSON because the query asks for [out:json].
            if (!string.IsNullOrEmpty(raw) && raw.TrimStart().StartsWith("<")) return ParseOsmXml(raw, tileId, cLat, cLon);
            return ParseJson(raw, tileId, cLat, cLon);
        }

        /// <summary>
        /// Works in two passes. First it collects every node's position by id, then it resolves
        /// each way's node references into coordinates. Unlike ParseJson, any exception throws away
        /// the whole tile and returns null, not a partial result.
        /// </summary>
        static ParsedTile ParseOsmXml(string xml, string tileId, double cLat, double cLon)
        {
            ParsedTile pt = new ParsedTile(); pt.tileId = tileId; pt.centerLat = cLat; pt.centerLon = cLon;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities named in the response are not
                // fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                Dictionary<long, double[]> nodePos = new Dictionary<long, double[]>();
                HashSet<long> seenParkingIds = new HashSet<long>();
                // The absolute path matches only node elements that are direct children of the
                // root osm element.
                XmlNodeList nodes = doc.SelectNodes("/osm/node");
                foreach (XmlNode n in nodes)
                {
                    long id; double lat, lon;
                    // Nodes missing a parsable id, lat or lon are skipped. A repeated id
                    // overwrites the earlier position.
                    if (long.TryParse(GetXmlAttr(n, "id"), out id) && double.TryParse(GetXmlAttr(n, "lat"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lat) && double.TryParse(GetXmlAttr(n, "lon"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lon))
                        nodePos[id] = new double[] { lat, lon };
                }
                XmlNodeList ways = doc.SelectNodes("/osm/way");
                foreach (XmlNode w in ways)
                {
                    // A way without a parsable id is skipped entirely, tags and all.
                    long wid; if (!long.TryParse(GetXmlAttr(w, "id"), out wid)) continue;
                    Dictionary<string, string> tags = new Dictionary<string, string>();
                    XmlNodeList tagNodes = w.SelectNodes("tag");
                    foreach (XmlNode t in tagNodes)
                    {
                        string k = GetXmlAttr(t, "k"); if (string.IsNullOrEmpty(k)) continue;
                        // If a key repeats, the last value wins. A tag with no v attribute is
                        // stored as an empty string.
                        tags[k] = GetXmlAttr(t, "v") ?? "";
                    }
                    // Parking is tested first, so a way tagged both building and a renderable
                    // amenity=parking becomes a parking lot, not a building.
                    bool parkingLot = IsRenderableParking(tags);
                    // Node references with no known position are skipped, so the point list can be
                    // shorter than the way's nd list.
                    List<double[]> pts = new List<double[]>(); AddOsmWayPoints(pts, w, nodePos);
                    if (parkingLot)
                    {
                        // A parking way id seen before, or with fewer than three resolved points,
                        // is dropped. Closed ways repeat their first node, so a triangle arrives
                        // as four points.
                        if (!seenParkingIds.Add(wid) || pts.Count < 3) continue;
                        ParkingData p = new ParkingData(); p.id = wid; p.tags = tags; p.footprint = pts; pt.parkingLots.Add(p); continue;
                    }
                    // Ways tagged building:part are skipped even when they also carry building.
                    if (tags.ContainsKey("building") && !tags.ContainsKey("building:part"))
                    {
                        if (pts.Count < 3) continue;
                        BuildingData b = new BuildingData(); b.id = wid; b.tags = tags; b.footprint = pts;
                        // Height is parsed once with no type so the building can be classified.
                        // When the tags give neither height nor building:levels, ParseHeight runs
                        // again with the classified type passed in.
                        float h = OsmTags.ParseHeight(tags, null); b.buildingType = OsmTags.ClassifyBuilding(tags, h);
                        if (!tags.ContainsKey("height") && !tags.ContainsKey("building:levels")) h = OsmTags.ParseHeight(tags, b.buildingType);
                        b.height = h; pt.buildings.Add(b);
                    }
                    else if (tags.ContainsKey("highway") && pts.Count >= 2)
                    {
                        // This branch is reached only by ways that are neither parking lots nor
                        // buildings, so a way tagged both building and highway is kept as a
                        // building.
                        RoadData r = new RoadData(); r.id = wid; r.tags = tags; r.highwayType = tags["highway"]; r.points = pts; pt.roads.Add(r);
                    }
                }
                return pt;
            }
            catch (Exception e) { Debug.Log("[RENMETO] OSM map parse fail " + e.Message); return null; }
        }

        /// <summary>
        /// Appends positions in nd order. It adds the same double[] instance that is stored in
        /// nodePos, so ways sharing a node share that array.
        /// </summary>
        static void AddOsmWayPoints(List<double[]> points, XmlNode way, Dictionary<long, double[]> nodePos)
        {
            XmlNodeList refs = way.SelectNodes("nd");
            foreach (XmlNode nd in refs)
            {
                long refId; double[] pos;
                if (long.TryParse(GetXmlAttr(nd, "ref"), out refId) && nodePos.TryGetValue(refId, out pos)) points.Add(pos);
            }
        }

        /// <summary>
        /// Returns null for a missing attribute or node. The callers' TryParse calls treat null as
        /// a failure, and tag values fall back to "".
        /// </summary>
        static string GetXmlAttr(XmlNode node, string name)
        {
            if (node == null || node.Attributes == null) return null;
            XmlAttribute attr = node.Attributes[name];
            return attr == null ? null : attr.Value;
        }

        // JsonUtility sometimes silently returns empty results, so a lightweight manual parser backs it up:
        // it finds just the elements (type/id/lat/lon/tags + geometry/nodes), which is enough for buildings/roads/nodes.
        static ParsedTile ParseJson(string json, string tileId, double cLat, double cLon)
        {
            // The tile is created before parsing, so empty input or a parse exception still
            // returns a tile, possibly partly filled; ParseOsmXml returns null in those cases
            // instead.
            ParsedTile pt = new ParsedTile();
            pt.tileId = tileId; pt.centerLat = cLat; pt.centerLon = cLon;
            if (string.IsNullOrEmpty(json)) return pt;
            try
            {
                // Primary path: JsonUtility (KSP already includes UnityEngine.JSONSerializeModule).
                // Manual parser is kept as fallback if JsonUtility fails or returns empty.
                OverpassResponse r = SimpleJsonParse(json);
                if (r == null || r.elements == null) return pt;
                Dictionary<long, double[]> nodePos = new Dictionary<long, double[]>();
                HashSet<long> seenParkingIds = new HashSet<long>();
                // Node positions feed ways that list node ids instead of inline geometry. A node
                // whose lat is exactly 0 is left out, because the manual parser also leaves lat at
                // 0 when the field is absent.
                foreach (OsmElement e in r.elements) if (e.type == "node" && e.lat != 0) nodePos[e.id] = new double[] { e.lat, e.lon };
                foreach (OsmElement e in r.elements)
                {
                    // Parking is checked before the building and highway branches, matching the
                    // XML path's priority.
                    if (e.type == "way" && IsRenderableParking(e.tags))
                    {
                        if (!seenParkingIds.Add(e.id)) continue;
                        ParkingData p = new ParkingData();
                        p.id = e.id; p.tags = e.tags;
                        // Inline geometry is used when it has more than two points. Otherwise node
                        // ids are resolved through nodePos, and as a last step the element's
                        // bounds rectangle is used.
                        if (e.geometry != null && e.geometry.Count > 2)
                            foreach (OsmGeometry g in e.geometry) p.footprint.Add(new double[] { g.lat, g.lon });
                        else if (e.nodes != null && e.nodes.Count > 2)
                            foreach (long nid in e.nodes) { double[] pos; if (nodePos.TryGetValue(nid, out pos)) p.footprint.Add(pos); }
                        else if (e.bounds != null) AddBoundsFootprint(p.footprint, e.bounds);
                        // Parking lots with fewer than three resolved points are dropped, for
                        // example when most referenced nodes were missing from the response.
                        if (p.footprint.Count >= 3) pt.parkingLots.Add(p);
                    }
                    else if (e.tags != null && e.tags.ContainsKey("building") && !e.tags.ContainsKey("building:part"))
                    {
                        // Building-tagged nodes are skipped; only ways and relations can yield
                        // footprints.
                        if (e.type != "way" && e.type != "relation") continue;
                        BuildingData b = new BuildingData();
                        b.id = e.id; b.tags = e.tags;
                        if (e.geometry != null && e.geometry.Count > 2)
                            foreach (OsmGeometry g in e.geometry) b.footprint.Add(new double[] { g.lat, g.lon });
                        else if (e.nodes != null && e.nodes.Count > 2)
                            foreach (long nid in e.nodes) { double[] pos; if (nodePos.TryGetValue(nid, out pos)) b.footprint.Add(pos); }
                        // Fallback chain for a footprint: inline geometry, then node ids, then the
                        // bounds rectangle, then a synthetic box around the center. Each later
                        // step runs only while fewer than three points exist.
                        if (b.footprint.Count < 3 && e.bounds != null) AddBoundsFootprint(b.footprint, e.bounds);
                        if (b.footprint.Count < 3 && e.center != null) AddCenterFootprint(b.footprint, e.center, b.id);
                        // A building with no usable shape after all fallbacks is dropped.
                        if (b.footprint.Count < 3) continue;
                        // Same two-step height logic as the XML path: classify with an untyped
                        // height, then re-parse with the type when no explicit height or levels
                        // exist.
                        float ht = OsmTags.ParseHeight(b.tags, null); b.buildingType = OsmTags.ClassifyBuilding(b.tags, ht);
                        if (b.tags != null && !b.tags.ContainsKey("height") && !b.tags.ContainsKey("building:levels")) ht = OsmTags.ParseHeight(b.tags, b.buildingType);
                        b.height = ht; pt.buildings.Add(b);
                    }
                    else if (e.tags != null && e.tags.ContainsKey("highway") && e.type == "way")
                    {
                        RoadData rd = new RoadData();
                        // Only ways become roads; a highway-tagged relation or node falls through
                        // every branch and is ignored.
                        rd.id = e.id; rd.tags = e.tags; rd.highwayType = e.tags["highway"];
                        // Roads need just two points. Inline geometry is preferred over node ids,
                        // then a line through the bounds, then a short synthetic line at the
                        // center.
                        if (e.geometry != null && e.geometry.Count >= 2)
                            foreach (OsmGeometry g in e.geometry) rd.points.Add(new double[] { g.lat, g.lon });
                        else if (e.nodes != null && e.nodes.Count >= 2)
                            foreach (long nid in e.nodes) { double[] pos; if (nodePos.TryGetValue(nid, out pos)) rd.points.Add(pos); }
                        if (rd.points.Count < 2 && e.bounds != null) AddBoundsLine(rd.points, e.bounds);
                        if (rd.points.Count < 2 && e.center != null) AddCenterLine(rd.points, e.center, rd.id);
                        if (rd.points.Count >= 2) pt.roads.Add(rd);
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] parse fail " + e.Message); }
            return pt;
        }

        /// <summary>
        /// Appends the box corners in the order south-west, south-east, north-east, north-west,
        /// which walks around the rectangle without crossing it.
        /// </summary>
        static void AddBoundsFootprint(List<double[]> points, OsmBounds bounds)
        {
            if (bounds == null) return;
            points.Add(new double[] { bounds.minlat, bounds.minlon });
            points.Add(new double[] { bounds.minlat, bounds.maxlon });
            points.Add(new double[] { bounds.maxlat, bounds.maxlon });
            points.Add(new double[] { bounds.maxlat, bounds.minlon });
        }

        /// <summary>
        /// Builds a synthetic rectangle when only a center point is known. Its size comes from the
        /// id so neighbouring buildings differ. Example: id 7 gives a longitude half-width of 10 +
        /// 3·4 = 22 m and a latitude half-height of 8 + 1·3 = 11 m, both converted to degrees
        /// through CoordinateConverter.
        /// </summary>
        static void AddCenterFootprint(List<double[]> points, OsmCenter center, long id)
        {
            if (center == null) return;
            // Math.Abs keeps the remainder non-negative for negative ids, so the half-width stays
            // between 10 and 22 m.
            double halfSizeM = 10.0 + Math.Abs(id % 4) * 4.0;
            double latHalfDeg = (8.0 + Math.Abs(id % 3) * 3.0) / CoordinateConverter.LatitudeMetersPerDegree;
            // Metres per degree of longitude depend on latitude, so the conversion uses the
            // center's latitude.
            double lonHalfDeg = halfSizeM / CoordinateConverter.LongitudeMetersPerDegree(center.lat);
            points.Add(new double[] { center.lat - latHalfDeg, center.lon - lonHalfDeg });
            points.Add(new double[] { center.lat - latHalfDeg, center.lon + lonHalfDeg });
            points.Add(new double[] { center.lat + latHalfDeg, center.lon + lonHalfDeg });
            points.Add(new double[] { center.lat + latHalfDeg, center.lon - lonHalfDeg });
        }

        /// <summary>
        /// Draws a segment through the middle of the bounds along its longer side, comparing the
        /// spans in degrees. Example: lat 10 to 10.002 and lon 20 to 20.001 gives a north-south
        /// line at lon 20.0005 from lat 10 to 10.002.
        /// </summary>
        static void AddBoundsLine(List<double[]> points, OsmBounds bounds)
        {
            if (bounds == null) return;
            double latMid = (bounds.minlat + bounds.maxlat) * 0.5;
            double lonMid = (bounds.minlon + bounds.maxlon) * 0.5;
            if (Math.Abs(bounds.maxlat - bounds.minlat) >= Math.Abs(bounds.maxlon - bounds.minlon))
            {
                points.Add(new double[] { bounds.minlat, lonMid });
                points.Add(new double[] { bounds.maxlat, lonMid });
            }
            else
            {
                points.Add(new double[] { latMid, bounds.minlon });
                points.Add(new double[] { latMid, bounds.maxlon });
            }
        }

        /// <summary>
        /// Draws a short synthetic road when only a center is known. The half-length is 0.00008,
        /// 0.00011 or 0.00014 degrees, depending on |id % 3|. Even ids run north-south and odd ids
        /// east-west. Example: id 5 gives 0.00014 degrees, east-west.
        /// </summary>
        static void AddCenterLine(List<double[]> points, OsmCenter center, long id)
        {
            if (center == null) return;
            double offset = 0.00008 + Math.Abs(id % 3) * 0.00003;
            if ((id & 1) == 0)
            {
                points.Add(new double[] { center.lat - offset, center.lon });
                points.Add(new double[] { center.lat + offset, center.lon });
            }
            else
            {
                points.Add(new double[] { center.lat, center.lon - offset });
                points.Add(new double[] { center.lat, center.lon + offset });
            }
        }

        /// <summary>
        /// Accepts the JsonUtility result only if at least one element came back with non-empty
        /// tags. Otherwise, including when no element has tags or JsonUtility throws, the text is
        /// parsed again by MiniJsonParse.
        /// </summary>
        static OverpassResponse SimpleJsonParse(string json)
        {
            // Try JsonUtility first (Unity-native, well tested).
            try
            {
                OverpassResponse r = JsonUtility.FromJson<OverpassResponse>(json);
                if (r != null && r.elements != null)
                {
                    // Verify at least one element got tags parsed; JsonUtility sometimes
                    // silently mangles Dictionary fields. Fall back manual parser in that case.
                    bool any = false;
                    foreach (OsmElement e in r.elements) { if (e != null && e.tags != null && e.tags.Count > 0) { any = true; break; } }
                    if (any) return r;
                }
            }
            catch { /* fall through to manual parser */ }

            // Reached on an exception, a null result, a missing element list, or when no element
            // has tags.
            return MiniJsonParse(json);
        }

        /// <summary>
        /// Finds the "elements" key, takes the text from the next '[' up to the last ']' in the
        /// whole string, and cuts it into top-level objects by counting braces. Example:
        /// [{"a":{"b":1}},{"c":2}] reaches depth 2 inside the first object and yields two objects.
        /// </summary>
        static OverpassResponse MiniJsonParse(string json)
        {
            OverpassResponse r = new OverpassResponse();
            r.elements = new List<OsmElement>();
            try
            {
                // A response without an "elements" key gives an empty element list, not null, so
                // ParseJson produces an empty tile.
                int ei = json.IndexOf("\"elements\"");
                if (ei < 0) return r;
                int arrStart = json.IndexOf('[', ei);
                int arrEnd = json.LastIndexOf(']');
                if (arrStart < 0 || arrEnd < 0) return r;
                // The slice includes the opening '[' and stops before the final ']'; only the
                // brace scan below depends on it.
                string arr = json.Substring(arrStart, arrEnd - arrStart);
                int depth = 0, objStart = -1;
                for (int i = 0; i < arr.Length; i++)
                {
                    char c = arr[i];
                    // Depth counts every brace character in the slice, and an object is cut out
                    // each time the depth returns to zero.
                    if (c == '{') { if (depth == 0) objStart = i; depth++; }
                    else if (c == '}')
                    {
                        depth--;
                        if (depth == 0 && objStart >= 0)
                        {
                            string obj = arr.Substring(objStart, i - objStart + 1);
                            OsmElement el = ParseElement(obj);
                            // Each object is passed to ParseElement and the result appended in
                            // document order; ParseJson relies on that order only for building its
                            // node-position table.
                            if (el != null) r.elements.Add(el);
                            objStart = -1;
                        }
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] mini parse " + e.Message); }
            return r;
        }

        /// <summary>
        /// Reads each field from the first place its quoted key appears anywhere in the object
        /// text. For a way, "lat"/"lon" therefore come from the first nested point, such as the
        /// center or the first geometry entry; only node elements use those values. Any exception
        /// returns the fields filled so far.
        /// </summary>
        static OsmElement ParseElement(string s)
        {
            OsmElement el = new OsmElement();
            el.tags = new Dictionary<string, string>();
            try
            {
                el.type = ExtractString(s, "\"type\"");
                // A missing or non-numeric id leaves el.id at 0.
                long id; string idStr = ExtractRaw(s, "\"id\""); if (long.TryParse(idStr, out id)) el.id = id;
                string latS = ExtractRaw(s, "\"lat\"");
                string lonS = ExtractRaw(s, "\"lon\"");
                double lat, lon;
                if (double.TryParse(latS, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lat)) el.lat = lat;
                if (double.TryParse(lonS, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lon)) el.lon = lon;
                // The center object is found from the key's position and its matching closing
                // brace, and then lat and lon are read inside that slice only.
                int cIdx = s.IndexOf("\"center\"");
                if (cIdx >= 0)
                {
                    int csStart = s.IndexOf('{', cIdx);
                    int csEnd = FindMatching(s, csStart);
                    if (csStart >= 0 && csEnd > csStart)
                    {
                        string center = s.Substring(csStart, csEnd - csStart + 1);
                        OsmCenter c = new OsmCenter();
                        double v;
                        if (double.TryParse(ExtractRaw(center, "\"lat\""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) c.lat = v;
                        if (double.TryParse(ExtractRaw(center, "\"lon\""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) c.lon = v;
                        el.center = c;
                    }
                }
                // Bounds keys are quoted with their "min"/"max" prefix, so they are not confused
                // with the plain "lat"/"lon" lookups.
                int bIdx = s.IndexOf("\"bounds\"");
                if (bIdx >= 0)
                {
                    int bsStart = s.IndexOf('{', bIdx);
                    int bsEnd = FindMatching(s, bsStart);
                    if (bsStart >= 0 && bsEnd > bsStart)
                    {
                        string bounds = s.Substring(bsStart, bsEnd - bsStart + 1);
                        OsmBounds b = new OsmBounds();
                        double v;
                        if (double.TryParse(ExtractRaw(bounds, "\"minlat\""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) b.minlat = v;
                        if (double.TryParse(ExtractRaw(bounds, "\"minlon\""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) b.minlon = v;
                        if (double.TryParse(ExtractRaw(bounds, "\"maxlat\""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) b.maxlat = v;
                        if (double.TryParse(ExtractRaw(bounds, "\"maxlon\""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) b.maxlon = v;
                        el.bounds = b;
                    }
                }
                // The tag block is cut out by brace matching and handed to ParseTags, which fills
                // el.tags in place.
                int tagStart = s.IndexOf("\"tags\"");
                if (tagStart >= 0)
                {
                    int braceStart = s.IndexOf('{', tagStart);
                    int braceEnd = FindMatching(s, braceStart);
                    if (braceStart >= 0 && braceEnd > braceStart)
                    {
                        string block = s.Substring(braceStart, braceEnd - braceStart + 1);
                        ParseTags(block, el.tags);
                    }
                }
                // Each {...} inside the geometry array becomes one point. A point missing lat or
                // lon keeps 0 for that value.
                int geostart = s.IndexOf("\"geometry\"");
                if (geostart >= 0)
                {
                    int a = s.IndexOf('[', geostart);
                    int end = FindMatchingArray(s, a);
                    if (a >= 0 && end > a)
                    {
                        string arr = s.Substring(a, end - a + 1);
                        el.geometry = new List<OsmGeometry>();
                        int p = 0;
                        // The loop moves past each matched object and ends when no further '{' is
                        // found or a brace is left unmatched.
                        while (true)
                        {
                            int ob = arr.IndexOf('{', p);
                            if (ob < 0) break;
                            int oe = FindMatching(arr, ob);
                            if (oe < 0) break;
                            string o = arr.Substring(ob, oe - ob + 1);
                            OsmGeometry g = new OsmGeometry();
                            string latRaw = ExtractRaw(o, "\"lat\""), lonRaw = ExtractRaw(o, "\"lon\"");
                            double gl, gn;
                            if (double.TryParse(latRaw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gl)) g.lat = gl;
                            if (double.TryParse(lonRaw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gn)) g.lon = gn;
                            el.geometry.Add(g);
                            p = oe + 1;
                        }
                    }
                }
                // The node list is the text between the '[' after the key and the first ']' after
                // it, split on commas; entries that are not integers are skipped.
                int ns = s.IndexOf("\"nodes\"");
                if (ns >= 0)
                {
                    int a = s.IndexOf('[', ns);
                    int b = s.IndexOf(']', a);
                    if (a >= 0 && b > a)
                    {
                        string slist = s.Substring(a + 1, b - a - 1);
                        el.nodes = new List<long>();
                        string[] parts = slist.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string part in parts)
                        {
                            long v; if (long.TryParse(part.Trim(), out v)) el.nodes.Add(v);
                        }
                    }
                }
            }
            catch { return el; }
            return el;
        }

        /// <summary>
        /// Reads "key":"value" pairs in sequence, starting past the opening brace. Example:
        /// {"building":"yes","height":"12"} gives building=yes and height=12. A later repeat of a
        /// key overwrites the earlier value.
        /// </summary>
        static void ParseTags(string block, Dictionary<string, string> dict)
        {
            // Simplified: find "key":"value" pairs within {...} and split on quotes. NOTE: a key or value containing an escaped quote (\") terminates the pair early; acceptable because this parser is the fallback after JsonUtility and Overpass tags rarely contain escaped quotes, so such a pair is just misparsed, not crashed.
            int p = 1;
            while (p < block.Length - 1)
            {
                int kStart = block.IndexOf('"', p);
                if (kStart < 0) break;
                int kEnd = block.IndexOf('"', kStart + 1);
                if (kEnd < 0) break;
                string k = block.Substring(kStart + 1, kEnd - kStart - 1);
                int colon = block.IndexOf(':', kEnd);
                if (colon < 0) break;
                int vStart = block.IndexOf('"', colon);
                if (vStart < 0) break;
                int vEnd = block.IndexOf('"', vStart + 1);
                if (vEnd < 0) break;
                string v = block.Substring(vStart + 1, vEnd - vStart - 1);
                dict[k] = v;
                p = vEnd + 1;
            }
        }

        /// <summary>
        /// Returns the first quoted string after the first colon that follows the key, or null when
        /// the key or the quotes are missing.
        /// </summary>
        static string ExtractString(string s, string key)
        {
            int ki = s.IndexOf(key);
            if (ki < 0) return null;
            int colon = s.IndexOf(':', ki);
            if (colon < 0) return null;
            int qStart = s.IndexOf('"', colon);
            int qEnd = s.IndexOf('"', qStart + 1);
            if (qStart < 0 || qEnd < 0) return null;
            return s.Substring(qStart + 1, qEnd - qStart - 1);
        }

        /// <summary>
        /// Returns the raw token after the key's colon, up to the next ',', '}' or ']', with
        /// whitespace and surrounding quotes trimmed. Example: "lat": 52.51, gives "52.51". A
        /// missing key gives null.
        /// </summary>
        static string ExtractRaw(string s, string key)
        {
            int ki = s.IndexOf(key);
            if (ki < 0) return null;
            int colon = s.IndexOf(':', ki) + 1;
            while (colon < s.Length && (s[colon] == ' ' || s[colon] == '\t')) colon++;
            int end = colon;
            while (end < s.Length && s[end] != ',' && s[end] != '}' && s[end] != ']') end++;
            return s.Substring(colon, end - colon).Trim().Trim('"');
        }

        /// <summary>
        /// Returns the index of the brace that closes the one at open, counting every '{' and '}'
        /// on the way, or -1 when they never balance.
        /// </summary>
        static int FindMatching(string s, int open)
        {
            int d = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '{') d++;
                else if (s[i] == '}') { d--; if (d == 0) return i; }
            }
            return -1;
        }
        /// <summary>
        /// The same depth count for square brackets; used to find the end of the geometry array,
        /// whose objects hold no brackets.
        /// </summary>
        static int FindMatchingArray(string s, int open)
        {
            int d = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '[') d++;
                else if (s[i] == ']') { d--; if (d == 0) return i; }
            }
            return -1;
        }

        // Per-request state shared between FetchTile and its endpoint attempts.
        class RequestContext
        {
            /// <summary>
            /// The caller's result callback, plus the parse result written back by the background
            /// parse lambda.
            /// </summary>
            public Action<string, ParsedTile> callback;
            public ParsedTile parsed;
            /// <summary>
            /// Filled by FetchTile with BuildQuery's output before SendQuery is used.
            /// </summary>
            public string query;

            // POSTs the query to one Overpass endpoint and hands the finished request to done.
            internal IEnumerator SendQuery(string url, Action<UnityWebRequest> done)
            {
                // One request object per endpoint attempt; the caller owns it once done runs and
                // is responsible for disposing it.
                UnityWebRequest r = new UnityWebRequest(url, "POST");
                // Overpass reads the query from a form field named data, so the query is
                // URL-escaped and sent as a form-encoded body.
                byte[] body = System.Text.Encoding.UTF8.GetBytes("data=" + UnityWebRequest.EscapeURL(query));
                r.uploadHandler = new UploadHandlerRaw(body);
                r.downloadHandler = new DownloadHandlerBuffer();
                // With StrictTls on, no handler is attached and Unity's default certificate
                // validation applies.
                if (!StrictTls) r.certificateHandler = new PublicApiCertificateHandler();
                r.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                r.SetRequestHeader("Accept", "application/json");
                r.SetRequestHeader("User-Agent", "RENMETO-KSP/1.0 (+https://renmeto-mod.example/)");
                // Requests that exceed the timeout finish with an error and go through the usual
                // failure path.
                r.timeout = requestTimeoutSeconds;
                // Registering the request lets CancelRequests abort it while it is in flight.
                activeRequests.Add(r);
                yield return r.SendWebRequest();
                // Removal and done run for successful, failed and aborted requests alike; done
                // receives the request whatever its status.
                activeRequests.Remove(r);
                done(r);
            }
        }
        /// <summary>
        /// A reference holder, so a lambda can hand a parse result back to the coroutine that
        /// yielded on ParseBackground.
        /// </summary>
        class ParseHolder { public ParsedTile pt; }
        /// <summary>
        /// Filled by the SendQuery callback; finished tells the endpoint loop the request has come
        /// back.
        /// </summary>
        class PendingRequest { public UnityWebRequest request; public bool finished; }
        /// <summary>
        /// osmSuccess records whether the OSM fallback produced any parse result, even an empty
        /// one, which decides whether the stale cache is tried next.
        /// </summary>
        class FallbackState { public Action<string, ParsedTile> callback; public bool osmSuccess; }

        // Fallback to the OpenStreetMap full map API: one bbox returns every node/way, including buildings, roads, amenities, vegetation, and other map metadata.
        // The callback is only invoked when a parse result is available.
        static IEnumerator FetchOsmMap(double minLat, double minLon, double maxLat, double maxLon, string tileId, double centerLat, double centerLon, Action<string, ParsedTile> callback, Action<string> freshCallback, int generation)
        {
            // The OSM map API expects its bbox as west,south,east,north, so longitude comes first
            // here, unlike the Overpass bbox.
            string bbox = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", minLon, minLat, maxLon, maxLat);
            string url = "https://api.openstreetmap.org/api/0.6/map?bbox=" + UnityWebRequest.EscapeURL(bbox);
            var req = UnityWebRequest.Get(url);
            req.downloadHandler = new DownloadHandlerBuffer(); if (!StrictTls) req.certificateHandler = new PublicApiCertificateHandler();
            // The timeout and the OSM-specific Accept header are set before the request is
            // registered for cancellation.
            req.SetRequestHeader("Accept", "application/xml"); req.SetRequestHeader("User-Agent", "RENMETO-KSP/1.0 (Sol)"); req.timeout = requestTimeoutSeconds;
            activeRequests.Add(req);
            yield return req.SendWebRequest();
            activeRequests.Remove(req);
            // On cancel, the request is disposed and no callback is made.
            if (generation != requestGeneration) { try { req.Dispose(); } catch { } yield break; }
            // On a network or HTTP error, the coroutine returns without calling back; FetchTile
            // sees osmSuccess false and tries the stale cache.
            if (req.isNetworkError || req.isHttpError) { try { req.Dispose(); } catch { } yield break; }
            string raw = req.downloadHandler.text;
            try { req.Dispose(); } catch { }
            // Bodies under 20 characters, or containing an "<error" element anywhere, are treated
            // as failures with no callback.
            if (string.IsNullOrEmpty(raw) || raw.Length < 20 || raw.IndexOf("<error", StringComparison.OrdinalIgnoreCase) >= 0) yield break;
            var osmParse = new ParseHolder(); osmParse.pt = null;
            yield return ParseBackground(raw, tileId, centerLat, centerLon, p => osmParse.pt = p, generation);
            ParsedTile pt = osmParse.pt;
            if (generation != requestGeneration || pt == null) yield break;
            // Only tiles with at least one building, road or parking lot are put in the memory
            // cache, so an empty response never replaces cached data.
            bool hasContent = pt.buildings.Count > 0 || pt.roads.Count > 0 || pt.parkingLots.Count > 0;
            if (hasContent) TileCache.PutMemory(tileId, raw);
            Debug.Log("[RENMETO] OSM map fallback tile " + tileId + " blds=" + pt.buildings.Count + " roads=" + pt.roads.Count);
            // freshCallback gets the raw XML even when it had no usable content.
            freshCallback?.Invoke(raw);
            if (generation != requestGeneration) yield break;
            // With no content, callback gets a null raw string but a non-null empty tile, which
            // FetchTile's lambda still counts as a success.
            callback?.Invoke(hasContent ? raw : null, pt);
        }

        /// <summary>
        /// Main entry point, run as a coroutine. The order is: cache hit, per-tile backoff, global
        /// pause, concurrency gate, endpoint loop, then error, empty-body or success handling.
        /// refresh=true skips the cache lookup. callback receives (raw, parsed), where either may
        /// be null, or (null, null) when a cancel interrupts the wait or nothing is available.
        /// </summary>
        public static IEnumerator FetchTile(double centerLat, double centerLon, double halfSizeM, Action<string, ParsedTile> callback, bool refresh = false, Action<string> freshCallback = null)
        {
            var ctx = new RequestContext(); ctx.callback = callback;
            // The generation is captured once; every later comparison detects a CancelRequests
            // call made while this coroutine was suspended.
            int gen = requestGeneration;
            double minLat, minLon, maxLat, maxLon;
            CoordinateConverter.GetBoundingBox(centerLat, centerLon, halfSizeM, out minLat, out minLon, out maxLat, out maxLon);
            // The tile id uses the full side length. Example: halfSizeM 500 gives TileId(lat, lon,
            // 1000).
            string tileId = TileCache.TileId(centerLat, centerLon, halfSizeM * 2.0);

            // Cache hit: serve the parse off-thread.
            if (!refresh)
            {
                string cachedRaw;
                // On a fresh cache hit no network request is made; the parse still runs off the
                // main thread.
                if (TileCache.TryGet(tileId, out cachedRaw))
                {
                    var cachedParse = new ParseHolder(); cachedParse.pt = null;
                    yield return ParseBackground(cachedRaw, tileId, centerLat, centerLon, p => cachedParse.pt = p, gen);
                    if (gen != requestGeneration) yield break;
                    // The cached raw text is delivered even if its parse returned null.
                    if (ctx.callback != null) ctx.callback(cachedRaw, cachedParse.pt);
                    yield break;
                }
            }

            // If this tile recently failed, use the stale cache silently, no retry/log - prevents infinite retry from spamming the log and freezing the main thread.
            float now = Time.realtimeSinceStartup;
            float until;
            // A tile still inside its failure window is served from the stale cache without
            // touching any endpoint, so it gets no retry and no log.
            if (failUntil.TryGetValue(tileId, out until) && now < until)
            {
                yield return UseStaleCache(tileId, centerLat, centerLon, ctx.callback, gen);
                yield break;
            }
            // Global overall cooldown: if several tiles failed recently, temporarily stop issuing new requests too, avoids being 429-banned across tiles.
            if (now < offlineUntil)
            {
                // Try the OSM map API instead, then fall back to the stale cache.
                var fallback = new FallbackState(); fallback.callback = ctx.callback;
                fallback.osmSuccess = false;
                // During the global pause, Overpass is skipped. If the OSM map API yields a parse,
                // it is delivered straight to the caller through this lambda.
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (raw, osmParsed) => { fallback.osmSuccess = osmParsed != null; if (fallback.osmSuccess && ctx.callback != null) ctx.callback(raw, osmParsed); }, freshCallback, gen);
                if (gen != requestGeneration) yield break;
                // Success from the fallback lifts the global pause, resets the failure count and
                // clears this tile's backoff.
                if (fallback.osmSuccess) { consecFails = 0; offlineUntil = 0f; failUntil.Remove(tileId); }
                else yield return UseStaleCache(tileId, centerLat, centerLon, fallback.callback, gen);
                yield break;
            }
            // Concurrency gate: wait for a free slot, then keep at least 0.5s between requests.
            while (activeReqs >= maxConcurrent)
            {
                // If the counter says the slots are full but nothing is in flight and no request
                // has ended for 60 seconds, the counter is assumed stuck and zeroed.
                if (activeRequests.Count == 0 && Time.realtimeSinceStartup - lastRequestEnd > 60f)
                {
                    // Self-heal a stuck counter when nothing is actually in flight.
                    Debug.LogWarning("[RENMETO] activeReqs 计数卡住, 强制归零");
                    activeReqs = 0;
                    break;
                }
                // A cancel during the wait reports (null, null), so the caller is not left
                // waiting.
                if (gen != requestGeneration) { if (ctx.callback != null) ctx.callback(null, null); yield break; }
                yield return null;
            }
            // Acquire a slot for the endpoint attempts before the spacing wait, so coroutines that
            // pass the gate together stay within the limit; it is released right after the
            // endpoint loop. A cancel during the wait has already reset the counter.
            activeReqs++;
            // Keeps at least 0.5 s between the end of one request and the next. Example: if the
            // last request ended 0.2 s ago, this waits 0.3 s.
            float spacingLeft = 0.5f - (Time.realtimeSinceStartup - lastRequestEnd);
            if (spacingLeft > 0f) yield return new WaitForSeconds(spacingLeft);
            if (gen != requestGeneration) { if (ctx.callback != null) ctx.callback(null, null); yield break; }

            ctx.query = BuildQuery(minLat, minLon, maxLat, maxLon);
            UnityWebRequest req = null;
            string usedUrl = GetUrl();
            // The modulo of the incremented counter picks a different starting endpoint for each
            // request.
            int startIdx = (nextEndpoint++) % endpointUrls.Length;
            int endpointAttempt = 0;
            // Each endpoint is tried at most once per request. Example: start index 1 tries
            // endpoints 1, 2, 0.
            while (endpointAttempt < Math.Min(3, endpointUrls.Length))
            {
                var wait = new PendingRequest();
                usedUrl = endpointUrls[(startIdx + endpointAttempt) % endpointUrls.Length];
                // Skip endpoints that are still cooling down after a failure.
                float cooldownUntil;
                // An endpoint still cooling down uses up an attempt without sending anything. If
                // all three are cooling, the loop ends with req null.
                if (endpointFailUntil.TryGetValue(usedUrl, out cooldownUntil) && Time.realtimeSinceStartup < cooldownUntil) { endpointAttempt++; continue; }
                wait.finished = false; wait.request = null;
                // SendQuery runs as a nested coroutine; the flag is normally already set when it
                // returns, and the wait loop guards the handoff.
                yield return ctx.SendQuery(usedUrl, r => { wait.request = r; wait.finished = true; });
                while (!wait.finished) yield return null;
                req = wait.request;
                // On cancel, the returned request is disposed and the loop exits; the slot is
                // released below.
                if (gen != requestGeneration) { try { if (req != null) req.Dispose(); } catch { } req = null; break; }
                // A successful endpoint clears its own cooldown, so it can be used again at once.
                if (req != null && !req.isNetworkError && !req.isHttpError) { endpointFailUntil.Remove(usedUrl); break; } // success
                /* mark endpoint cooling off + remember last endpoint error for debug + dispose the failed request before trying the next endpoint so its downloadHandler buffer doesn't accumulate across retries. */
                endpointFailUntil[usedUrl] = Time.realtimeSinceStartup + 60f;
                // responseCode is 0 when no HTTP response arrived. This text is used only in the
                // "no endpoint completed" warning.
                try { lastEndpointError = req != null ? usedUrl + " code=" + ((int)req.responseCode).ToString() + " err=" + req.error : usedUrl + " no response"; } catch { }
                // Failed requests are disposed, except for an attempt on the last index. With
                // three endpoints, attempts 0 and 1 are disposed and attempt 2 is kept, so its
                // status and Retry-After header can be read below.
                if (req != null && endpointAttempt + 1 < endpointUrls.Length) { try { req.Dispose(); } catch { } req = null; }
                endpointAttempt++;
            }
            // Request complete (success or failure): decrement slot.
            float now2 = Time.realtimeSinceStartup;
            // The slot is released whatever the outcome. The clamp absorbs the extra decrement
            // left after CancelRequests zeroed the counter.
            activeReqs--;
            lastRequestEnd = now2;
            if (activeReqs < 0) activeReqs = 0;

            if (gen != requestGeneration) { try { if (req != null) req.Dispose(); } catch { } if (ctx.callback != null) ctx.callback(null, null); yield break; }

            // req is null when no kept request exists. Example: attempt 0 failed and was disposed,
            // and endpoints 1 and 2 were still cooling down.
            if (req == null)
            {
                var fallback = new FallbackState(); fallback.callback = ctx.callback;
                // This tile is blocked for 60–80 s and all new Overpass requests pause for 30 s
                // before the OSM fallback is tried.
                failUntil[tileId] = now2 + 60f + UnityEngine.Random.Range(0f, 20f);
                offlineUntil = now2 + 30f;
                // The warning is throttled to once per 20 seconds across all tiles.
                if (now2 - lastErrorLog > 20f) { lastErrorLog = now2; Debug.LogWarning("[RENMETO] no Overpass endpoint completed tile " + tileId + " (" + lastEndpointError + "); using cache"); }
                fallback.osmSuccess = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (raw, osmParsed) => { fallback.osmSuccess = osmParsed != null; if (fallback.osmSuccess && ctx.callback != null) ctx.callback(raw, osmParsed); }, freshCallback, gen);
                if (gen != requestGeneration) yield break;
                if (fallback.osmSuccess) { consecFails = 0; offlineUntil = 0f; failUntil.Remove(tileId); }
                else yield return UseStaleCache(tileId, centerLat, centerLon, fallback.callback, gen);
                yield break;
            }
            // Only the request kept from the final attempt can reach this branch with an error
            // status.
            if (req.isNetworkError || req.isHttpError)
            {
                string err = req.error; int code = (int)req.responseCode;
                // 429 means Overpass is rate-limiting this client; both the tile backoff and the
                // global pause follow the Retry-After value.
                if (code == 429)
                {
                    // Overpass explicitly rate-limits us. Honor any Retry-After header
                    // if present; otherwise back off for 60s base. Random jitter
                    // prevents all clients retrying together.
                    string retryAfter = req.GetResponseHeader("Retry-After");
                    float cooldown = 60f;
                    float parsed;
                    // Retry-After is read as a number of seconds using the current culture; a
                    // value that does not parse keeps 60 s. Example: "30" gives 35–50 s on this
                    // tile, and the global pause is capped at 90 s.
                    if (!string.IsNullOrEmpty(retryAfter) && float.TryParse(retryAfter, out parsed)) cooldown = parsed;
                    float total = cooldown + UnityEngine.Random.Range(5f, 20f);
                    failUntil[tileId] = now2 + total;
                    offlineUntil = now2 + Math.Min(total, 90f);
                    consecFails++;
                    if (now2 - lastErrorLog > 15f)
                    {
                        lastErrorLog = now2;
                        Debug.LogWarning("[RENMETO] overpass 429 Too Many Requests url=" + usedUrl + " Retry-After=" + retryAfter + " backing off " + total.ToString("F0") + "s fails=" + consecFails);
                        // The on-screen message shares the 15-second log throttle, so bursts of
                        // 429s post only one message.
                        ScreenMessages.PostScreenMessage("[RENMETO] Overpass rate-limited (429) pausing " + total.ToString("F0") + "s", 5f, ScreenMessageStyle.UPPER_LEFT);
                    }
                }
                else
                {
                    // Code 0 with a "Cannot connect" error is reworded to name the endpoint that
                    // was unreachable.
                    if (code == 0 && err != null && err.Contains("Cannot connect")) err = "Cannot connect to " + usedUrl + " (offline/firewall? TLS issue)";
                    failUntil[tileId] = now2 + 60f + UnityEngine.Random.Range(0f, 20f);
                    consecFails++;
                    // The global pause grows with the count of consecutive failures: 1–2 failures
                    // set none, 3–4 set 20 s, and 5 or more set 45 s. Each failing tile is also
                    // blocked for 60–80 s.
                    if (consecFails >= 5) offlineUntil = now2 + 45f;
                    else if (consecFails >= 3) offlineUntil = now2 + 20f;
                    if (now2 - lastErrorLog > 20f) { lastErrorLog = now2; float ow = offlineUntil - now2; if (ow < 0f) ow = 0f; Debug.LogWarning("[RENMETO] overpass error " + err + " code " + code + " url=" + usedUrl + " - backing off " + ow.ToString("F0") + "s. fails=" + consecFails); }
                }
                // Request already failed - dispose it right now so its 1-2 MB downloadHandler buffer doesn't linger until the next build arrives.
                try { req.Dispose(); } catch { }
                // The OSM fallback and then the stale cache are tried after any Overpass error,
                // 429 included.
                var fallback = new FallbackState(); fallback.callback = ctx.callback;
                fallback.osmSuccess = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (raw, osmParsed) => { fallback.osmSuccess = osmParsed != null; if (fallback.osmSuccess && ctx.callback != null) ctx.callback(raw, osmParsed); }, freshCallback, gen);
                if (gen != requestGeneration) yield break;
                if (fallback.osmSuccess) { consecFails = 0; offlineUntil = 0f; failUntil.Remove(tileId); }
                else yield return UseStaleCache(tileId, centerLat, centerLon, fallback.callback, gen);
                yield break;
            }
            // A successful response lowers the failure count by one, floored at 0 (4 becomes 3),
            // so recovery is gradual; only an OSM fallback success resets it fully.
            consecFails = Math.Max(0, consecFails - 1);
            failUntil.Remove(tileId);
            string json = req.downloadHandler.text;
            try { req.Dispose(); } catch { }
            // A body under 20 characters is treated as empty. The tile is blocked for 60 s, but
            // the global pause and failure count are left unchanged, and the OSM fallback is
            // tried.
            if (string.IsNullOrEmpty(json) || json.Length < 20)
            {
                var fallback = new FallbackState(); fallback.callback = ctx.callback;
                failUntil[tileId] = now2 + 60f;
                fallback.osmSuccess = false;
                yield return FetchOsmMap(minLat, minLon, maxLat, maxLon, tileId, centerLat, centerLon, (raw, osmParsed) => { fallback.osmSuccess = osmParsed != null; if (fallback.osmSuccess && ctx.callback != null) ctx.callback(raw, osmParsed); }, freshCallback, gen);
                if (gen != requestGeneration) yield break;
                if (fallback.osmSuccess) { consecFails = 0; offlineUntil = 0f; failUntil.Remove(tileId); }
                else yield return UseStaleCache(tileId, centerLat, centerLon, fallback.callback, gen);
                yield break;
            }
            // The raw response is cached before parsing, so a body that ParseData later rejects
            // for a server remark is still stored.
            TileCache.PutMemory(tileId, json);
            // Parse in a background task.
            ctx.parsed = null;
            // ctx.parsed stays null if the parse is rejected, times out or throws.
            yield return ParseBackground(json, tileId, centerLat, centerLon, p => ctx.parsed = p, gen);
            if (gen != requestGeneration) yield break;
            // freshCallback runs before callback and gets only the raw JSON; the generation is
            // checked between the two because either may trigger a cancel.
            if (freshCallback != null) freshCallback(json);
            if (gen != requestGeneration) yield break;
            // The caller gets the fresh JSON together with its parse, which may be null.
            if (ctx.callback != null) ctx.callback(json, ctx.parsed);
        }
    }
}
