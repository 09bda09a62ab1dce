// Stand-in for the Overpass API / OSM API web service: the made-up map area it serves (ways with tags and lat/lon points).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace OverpassStandIn
{
    /// <summary>
    /// One way of the area. Node ids are given by the server: one id per distinct point, so a
    /// closed ring ends on its first node and crossing roads share the node where they meet.
    /// </summary>
    internal sealed class AreaWay
    {
        public long Id;
        public Dictionary<string, string> Tags = new Dictionary<string, string>();
        public List<double[]> Points = new List<double[]>();
        public List<long> NodeIds = new List<long>();
        public double MinLat, MinLon, MaxLat, MaxLon;
    }

    /// <summary>A south, west, north, east box in degrees.</summary>
    internal struct Box
    {
        public double South, West, North, East;

        public Box(double south, double west, double north, double east)
        {
            South = south; West = west; North = north; East = east;
        }

        public bool Contains(double lat, double lon)
        {
            return lat >= South && lat <= North && lon >= West && lon <= East;
        }

        /// <summary>True when a point of the way lies in the box.</summary>
        public bool ContainsAnyPoint(AreaWay w)
        {
            for (int i = 0; i < w.Points.Count; i++)
            {
                if (Contains(w.Points[i][0], w.Points[i][1])) return true;
            }
            return false;
        }

        /// <summary>True when a point of the way lies in the box or one of its segments crosses it.</summary>
        public bool Intersects(AreaWay w)
        {
            if (w.MaxLat < South || w.MinLat > North || w.MaxLon < West || w.MinLon > East) return false;
            if (ContainsAnyPoint(w)) return true;
            for (int i = 0; i + 1 < w.Points.Count; i++)
            {
                if (SegmentCrosses(w.Points[i], w.Points[i + 1])) return true;
            }
            return false;
        }

        // Liang-Barsky clip of the segment a-b (lat, lon) against the box.
        bool SegmentCrosses(double[] a, double[] b)
        {
            double t0 = 0.0, t1 = 1.0;
            double dLat = b[0] - a[0], dLon = b[1] - a[1];
            return Clip(-dLon, a[1] - West, ref t0, ref t1) && Clip(dLon, East - a[1], ref t0, ref t1)
                && Clip(-dLat, a[0] - South, ref t0, ref t1) && Clip(dLat, North - a[0], ref t0, ref t1);
        }

        static bool Clip(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0.0) return q >= 0.0;
            double r = q / p;
            if (p < 0.0)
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
    }

    internal static class Area
    {
        const long FirstNodeId = 900000001;

        /// <summary>
        /// Reads the data file: {"ways": [{"id": 1, "tags": {"k": "v"}, "points": [[lat, lon], ...]}, ...]}.
        /// The ways come back sorted by id.
        /// </summary>
        public static List<AreaWay> Load(string path)
        {
            List<AreaWay> ways = new List<AreaWay>();
            Dictionary<(double, double), long> nodeIds = new Dictionary<(double, double), long>();
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (JsonElement e in doc.RootElement.GetProperty("ways").EnumerateArray())
                {
                    AreaWay w = new AreaWay();
                    w.Id = e.GetProperty("id").GetInt64();
                    foreach (JsonProperty t in e.GetProperty("tags").EnumerateObject()) w.Tags[t.Name] = t.Value.GetString();
                    foreach (JsonElement p in e.GetProperty("points").EnumerateArray())
                    {
                        double lat = p[0].GetDouble(), lon = p[1].GetDouble();
                        if (lat < -90 || lat > 90 || lon < -180 || lon > 180) throw new InvalidDataException("way " + w.Id + ": point out of range");
                        long nid;
                        if (!nodeIds.TryGetValue((lat, lon), out nid))
                        {
                            nid = FirstNodeId + nodeIds.Count;
                            nodeIds[(lat, lon)] = nid;
                        }
                        w.Points.Add(new double[] { lat, lon });
                        w.NodeIds.Add(nid);
                    }
                    if (w.Points.Count < 2) throw new InvalidDataException("way " + w.Id + ": fewer than 2 points");
                    w.MinLat = w.MaxLat = w.Points[0][0];
                    w.MinLon = w.MaxLon = w.Points[0][1];
                    foreach (double[] p in w.Points)
                    {
                        w.MinLat = Math.Min(w.MinLat, p[0]); w.MaxLat = Math.Max(w.MaxLat, p[0]);
                        w.MinLon = Math.Min(w.MinLon, p[1]); w.MaxLon = Math.Max(w.MaxLon, p[1]);
                    }
                    ways.Add(w);
                }
            }
            ways.Sort((a, b) => a.Id.CompareTo(b.Id));
            return ways;
        }
    }
}
