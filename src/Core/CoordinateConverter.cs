/*
 * Converts geographic coordinates into distances, degree spans and world positions on the home
 * planet, scaled to the planet size chosen in the Sol-Configs file. Every scale-dependent member
 * reads ScaleFactor or ScaleName, and both call RefreshScale, which re-parses the file at most
 * every five seconds and only after its write time changes. Terrain heights come from the body's
 * PQS controller. GetTerrainSurfacePosition keeps them in a static dictionary keyed by quantized
 * lat/lon, while the Precise variant always samples live.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RENMETO.Core
{
    public static class CoordinateConverter
    {
        public const double KSC_LAT = 28.5320733;
        public const double KSC_LON = -80.66050991;
        public const double EARTH_RADIUS_REAL = 6371000.0;

        private static string systemScale = null;
        private static DateTime scaleWrite = DateTime.MinValue;
        private static long nextScaleCheck = 0;

        /// <summary>
        /// π/180, which converts degrees to radians.
        /// </summary>
        private static double deg2rad = 0.017453292519943295;

        /// <summary>
        /// Quarter gives 0.25, Stock gives 1/9, and anything else gives 1.0.
        /// </summary>
        private static double ScaleFactor
        {
            get
            {
                RefreshScale();
                if (systemScale == "Quarter") return 0.25;
                if (systemScale == "Stock") return 1.0 / 9.0;
                return 1.0;
            }
        }

        // Live scale factor, taken from the Sol-Configs SystemScale setting.
        public static double WorldScale { get { return ScaleFactor; } }
        public static string ScaleName { get { RefreshScale(); return systemScale; } }

        /// <summary>
        /// The first call always runs, and later calls within five seconds of the last check return
        /// at once. The next-check time is set before the try, so a failed read also waits five
        /// seconds.
        /// </summary>
        private static void RefreshScale()
        {
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            if (systemScale != null && ticks < nextScaleCheck) return;
            nextScaleCheck = ticks + System.Diagnostics.Stopwatch.Frequency * 5;
            try
            {
                string root = KSPUtil.ApplicationRootPath;
                string cfg = string.IsNullOrEmpty(root) ? null : Path.Combine(root, "GameData/Sol-Configs/Sol-Configuration.cfg");
                DateTime cfgTime = string.IsNullOrEmpty(cfg) || !File.Exists(cfg) ? DateTime.MinValue : File.GetLastWriteTimeUtc(cfg);
                // A missing file reads as DateTime.MinValue, so it is handled once and then
                // skipped until the file appears.
                if (systemScale != null && cfgTime == scaleWrite) return;
                // Reset first, so a missing file, or a file with no usable SystemScale line, means
                // full scale.
                systemScale = "Real";
                scaleWrite = cfgTime;
                if (string.IsNullOrEmpty(cfg) || !File.Exists(cfg)) return;
                string val = null;
                // The first line whose key is SystemScale, in any case, wins, and text after // is
                // cut off; ' SystemScale = quarter // x' yields Quarter.
                foreach (string line in File.ReadAllLines(cfg))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    if (!line.Substring(0, eq).Trim().Equals("SystemScale", StringComparison.OrdinalIgnoreCase)) continue;
                    val = line.Substring(eq + 1);
                    int slash = val.IndexOf("//", StringComparison.Ordinal);
                    if (slash >= 0) val = val.Substring(0, slash);
                    break;
                }
                if (val != null) val = val.Trim();
                if (val != null && val.Equals("Quarter", StringComparison.OrdinalIgnoreCase)) systemScale = "Quarter";
                else if (val != null && val.Equals("Stock", StringComparison.OrdinalIgnoreCase)) systemScale = "Stock";
            }
            catch { if (systemScale == null) systemScale = "Real"; }
        }

        // Single source for the scale-derived meters-per-degree. Longitude spans
        // shrink by cos(lat), so callers must use the variant that matches their axis.
        public static double LatitudeMetersPerDegree
        {
            // About 111,195 m at Real, 27,799 m at Quarter and 12,355 m at Stock.
            get { return EARTH_RADIUS_REAL * ScaleFactor * deg2rad; }
        }

        /// <summary>
        /// The cosine is floored at 0.2, which is reached near 78.5° latitude, so the division in
        /// GetBoundingBox stays bounded near the poles. At Real scale, 60° gives about 55,597 m.
        /// </summary>
        public static double LongitudeMetersPerDegree(double lat)
        {
            double c = Math.Abs(Math.Cos(lat * deg2rad));
            if (c < 0.2) c = 0.2;
            return LatitudeMetersPerDegree * c;
        }

        /// <summary>
        /// For example, 100 becomes 25 at Quarter scale.
        /// </summary>
        public static float ScaleMeters(float value)
        {
            return value * (float)ScaleFactor;
        }

        /// <summary>
        /// If the home-body lookup throws, the null body makes the overload return 0.
        /// </summary>
        public static double GetTerrainHeight(double lat, double lon)
        {
            CelestialBody body = null;
            try { body = FlightGlobals.GetHomeBody(); } catch { }
            return GetTerrainHeight(body, lat, lon);
        }

        /// <summary>
        /// A null body, a missing PQS controller, a NaN or infinite result and any exception all
        /// give 0, so 0 means either sea level or no data.
        /// </summary>
        public static double GetTerrainHeight(CelestialBody body, double lat, double lon)
        {
            try
            {
                if (body != null && body.pqsController != null)
                {
                    Vector3d normal = body.GetRelSurfaceNVector(lat, lon).normalized;
                    // Height above sea level, clamped at zero.
                    double surfaceHeight = body.pqsController.GetSurfaceHeight(normal)
                        - body.pqsController.radius;
                    if (!double.IsNaN(surfaceHeight) && !double.IsInfinity(surfaceHeight))
                        return Math.Max(surfaceHeight, 0);
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Reaching this count empties the whole dictionary instead of evicting single entries.
        /// </summary>
        private const int MaxTerrainCache = 80000;
        private static Dictionary<long, double> terrainHeightCache = new Dictionary<long, double>(8192);

        /// <summary>
        /// Truncation toward zero folds the cells on each side of 0 into one. Latitude fills the
        /// upper 32 bits and longitude the lower 32; longitude is masked so its sign does not reach
        /// the upper bits, and ±180° is ±9,000,000, which fits in 32 bits. At Real scale a cell is
        /// about 2.2 m in latitude.
        /// </summary>
        private static long TerrainKey(double lat, double lon)
        {
            // Quantize to 0.00002 deg and pack both axes into one key.
            long nLat = (long)(lat * 50000.0);
            long nLon = (long)(lon * 50000.0);
            return ((nLat << 32) ^ (nLon & 0xFFFFFFFFL));
        }

        public static void ClearTerrainCache()
        {
            try { terrainHeightCache.Clear(); } catch { }
        }

        public static void ClearCache()
        {
            ClearTerrainCache();
        }

        // Always live, no cache.
        public static Vector3d GetTerrainSurfacePositionPrecise(CelestialBody body, double lat, double lon)
        {
            if (body == null) return Vector3d.zero;
            try
            {
                double height = GetTerrainHeight(body, lat, lon);
                return body.GetWorldSurfacePosition(lat, lon, height);
            }
            catch { }
            return Vector3d.zero;
        }

        /// <summary>
        /// A cached height is reused only when it is non-zero, because 0 is also the failure value.
        /// Zeros are therefore re-sampled on every call and written only for a new key. If anything
        /// throws, the height is sampled again without the cache.
        /// </summary>
        public static Vector3d GetTerrainSurfacePosition(CelestialBody body, double lat, double lon)
        {
            if (body == null) return Vector3d.zero;
            try
            {
                long key = TerrainKey(lat, lon);
                double height;
                if (terrainHeightCache.TryGetValue(key, out height) && height != 0.0)
                    return body.GetWorldSurfacePosition(lat, lon, height);
                if (terrainHeightCache.Count >= MaxTerrainCache)
                    terrainHeightCache.Clear();

                height = GetTerrainHeight(body, lat, lon);
                if (height != 0.0 || !terrainHeightCache.ContainsKey(key))
                    terrainHeightCache[key] = height;
                return body.GetWorldSurfacePosition(lat, lon, height);
            }
            catch { }
            double h = GetTerrainHeight(body, lat, lon);
            return body.GetWorldSurfacePosition(lat, lon, h);
        }

        /// <summary>
        /// Uses the real Earth radius times the scale factor, so the result is in current-scale
        /// meters. Points one degree of latitude apart are about 111,195 m apart at Real and 27,799
        /// m at Quarter.
        /// </summary>
        public static double HaversineDist(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * deg2rad;
            double dLon = (lon2 - lon1) * deg2rad;
            double a = Math.Sin(dLat/2) * Math.Sin(dLat/2) + Math.Cos(lat1*deg2rad) * Math.Cos(lat2*deg2rad) * Math.Sin(dLon/2) * Math.Sin(dLon/2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1-a));
            return EARTH_RADIUS_REAL * ScaleFactor * c;
        }

        /// <summary>
        /// At Real scale, 60° latitude and 1,000 m give dLat ≈ 0.0090° and dLon ≈ 0.0180°, because
        /// a longitude degree there is half as long.
        /// </summary>
        public static void GetBoundingBox(double centerLat, double centerLon, double halfSizeMeters,
            out double minLat, out double minLon, out double maxLat, out double maxLon)
        {
            // Meters per degree shrink with cos(lat) in longitude; latitude is constant.
            double dLat = halfSizeMeters / LatitudeMetersPerDegree;
            double dLon = halfSizeMeters / LongitudeMetersPerDegree(centerLat);
            minLat = centerLat - dLat;
            maxLat = centerLat + dLat;
            minLon = centerLon - dLon;
            maxLon = centerLon + dLon;
        }
    }
}
