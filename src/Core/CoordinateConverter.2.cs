using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace RENMETO.Core
{
    /// <summary>
    /// Converts between degrees and world metres at the scale read from the Sol config, and caches
    /// terrain heights.
    /// </summary>
    public static class CoordinateConverter
    {
        private static string systemScale;
        private static DateTime scaleWrite = DateTime.MinValue;
        private static long nextScaleCheck;
        private const int MaxTerrainCache = 80000;
        private static double deg2rad = Math.PI / 180.0;
        /// <summary>
        /// Real is 1.0, Quarter 0.25, Stock 1/9.
        /// </summary>
        private static double ScaleFactor { get { RefreshScale(); if (systemScale == "Quarter") return 0.25; return systemScale == "Stock" ? 0.1111111111111111 : 1.0; } }
        public static double WorldScale { get { return ScaleFactor; } }
        public static string ScaleName { get { RefreshScale(); return systemScale; } }
        public const double KSC_LAT = 28.5320733;
        public const double KSC_LON = -80.66050991;
        public const double EARTH_RADIUS_REAL = 6371000.0;
        // SystemScale = Real    full Earth-scale terrain/coordinates
        // SystemScale = Quarter quarter-resolution synthetic Earth
        // SystemScale = Stock   stock-like Kerbin-sized world
        // Normal install for real KSC: set SystemScale = Real at
        // GameData/Sol-Configs/Sol-Configuration.cfg
        // OSM supplies geography in real meters.
        public static double LatitudeMetersPerDegree
        {
            // At Real scale this is about 111195 m per degree; at Stock, about 12355.
            get { return EARTH_RADIUS_REAL * ScaleFactor * deg2rad; }
        }
        public static double LongitudeMetersPerDegree(double lat)
        {
            double c = Math.Abs(Math.Cos(lat * deg2rad));
            // Cosine is held at no less than 0.2, which takes effect above about 78.5 degrees, so
            // the longitude span in GetBoundingBox stays finite near the poles.
            if (c < 0.2) c = 0.2;
            return LatitudeMetersPerDegree * c;
        }
        public static float ScaleMeters(float value)
        {
            return value * (float)ScaleFactor;
        }

        private static void RefreshScale()
        {
            long stamp = Stopwatch.GetTimestamp();
            if (systemScale != null && stamp < nextScaleCheck) return;
            // Reads the file at most once per 5 seconds, and parses it again only when its write
            // time changes.
            nextScaleCheck = stamp + Stopwatch.Frequency * 5L;
            try
            {
                string root = KSPUtil.ApplicationRootPath;
                string cfg = string.IsNullOrEmpty(root) ? null : Path.Combine(root, "GameData/Sol-Configs/Sol-Configuration.cfg");
                DateTime write = string.IsNullOrEmpty(cfg) || !File.Exists(cfg) ? DateTime.MinValue : File.GetLastWriteTimeUtc(cfg);
                if (systemScale != null && write == scaleWrite) return;
                // Resets to Real before parsing, so a missing file or key means Real.
                systemScale = "Real";
                scaleWrite = write;
                if (string.IsNullOrEmpty(cfg) || !File.Exists(cfg)) return;
                string value = null;
                foreach (string line in File.ReadAllLines(cfg))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    if (!line.Substring(0, eq).Trim().Equals("SystemScale", StringComparison.OrdinalIgnoreCase)) continue;
                    value = line.Substring(eq + 1);
                    int comment = value.IndexOf("//", StringComparison.Ordinal);
                    // Text after "//" on the value line is dropped before comparing.
                    if (comment >= 0) value = value.Substring(0, comment);
                    break;
                }
                if (value != null) value = value.Trim();
                if (value != null && value.Equals("Quarter", StringComparison.OrdinalIgnoreCase)) systemScale = "Quarter";
                else if (value != null && value.Equals("Stock", StringComparison.OrdinalIgnoreCase)) systemScale = "Stock";
            }
            catch { if (systemScale == null) systemScale = "Real"; }
        }
        public static double GetTerrainHeight(double lat, double lon)
        {
            CelestialBody body = null;
            try { body = FlightGlobals.GetHomeBody(); } catch { }
            return GetTerrainHeight(body, lat, lon);
        }

        public static double GetTerrainHeight(CelestialBody body, double lat, double lon)
        {
            try
            {
                if (body != null && body.pqsController != null)
                {
                    Vector3d nv = body.GetRelSurfaceNVector(lat, lon).normalized;
                    double h = body.pqsController.GetSurfaceHeight(nv) - body.pqsController.radius;
                    // Heights below zero (below the PQS radius) are clamped to 0.
                    if (!double.IsNaN(h) && !double.IsInfinity(h)) return Math.Max(h, 0);
                }
            }
            catch { }
            return 0;
        }
      private static Dictionary<long, double> terrainHeightCache = new Dictionary<long, double>(8192);
        private static long TerrainKey(double lat, double lon)
        {
            // About 2 cm per step in latitude (1/50000 degree); latitude goes in the high 32 bits
            // and longitude in the low 32.
            long yi = (long)(lat * 50000.0);
            long xi = (long)(lon * 50000.0);
            return (yi << 32) ^ (xi & 0xFFFFFFFFL);
        }
        public static void ClearTerrainCache() { try { terrainHeightCache.Clear(); } catch { } }
        public static void ClearCache() { ClearTerrainCache(); }
        public static Vector3d GetTerrainSurfacePositionPrecise(CelestialBody body, double lat, double lon)
        {
            if (body == null) return Vector3d.zero;
            try
            {
                double h = GetTerrainHeight(body, lat, lon);
                return body.GetWorldSurfacePosition(lat, lon, h);
            }
            catch { }
            return Vector3d.zero;
        }
        public static Vector3d GetTerrainSurfacePosition(CelestialBody body, double lat, double lon)
        {
            if (body == null) return Vector3d.zero;
            try
            {
                long key = TerrainKey(lat, lon);
                double hh;
                // Zero heights are stored but never served, so those points read the terrain again
                // each time.
                if (terrainHeightCache.TryGetValue(key, out hh) && hh != 0)
                    return body.GetWorldSurfacePosition(lat, lon, hh);
                // The whole cache is dropped once it reaches 80000 entries; there is no partial
                // eviction.
                if (terrainHeightCache.Count >= MaxTerrainCache) terrainHeightCache.Clear();
                double h = GetTerrainHeight(body, lat, lon);
                if (h != 0 || !terrainHeightCache.ContainsKey(key)) terrainHeightCache[key] = h;
                return body.GetWorldSurfacePosition(lat, lon, h);
            }
            catch { }
            double heightDefault = GetTerrainHeight(body, lat, lon);
            return body.GetWorldSurfacePosition(lat, lon, heightDefault);
        }

        public static double HaversineDist(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * deg2rad;
            double dLon = (lon2 - lon1) * deg2rad;
            double a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) + Math.Cos(lat1 * deg2rad) * Math.Cos(lat2 * deg2rad) * Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);
            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
            // Result is in world metres at the current scale, not real metres.
            return EARTH_RADIUS_REAL * ScaleFactor * c;
        }
        /// <summary>
        /// Box from centre plus or minus half the size in each axis, using the longitude scale at
        /// the centre latitude.
        /// </summary>
        public static void GetBoundingBox(double centerLat, double centerLon, double halfSizeMeters,
            out double minLat, out double minLon, out double maxLat, out double maxLon)
        {
            double dLat = halfSizeMeters / LatitudeMetersPerDegree;
            double dLon = halfSizeMeters / LongitudeMetersPerDegree(centerLat);
            minLat = centerLat - dLat;
            maxLat = centerLat + dLat;
            minLon = centerLon - dLon;
            maxLon = centerLon + dLon;
        }
    }
}
