using System;
using System.Collections.Generic;

namespace RENMETO.Data
{
    /// <summary>
    /// Per-building record with the raw tags kept alongside; footprint starts as an empty list so
    /// points can be added without a null check, while tags starts null.
    /// </summary>
    public class BuildingData
    {
        public long id;
        public List<double[]> footprint = new List<double[]>();
        public Dictionary<string, string> tags;
        public double height;
        public string buildingType;
    }

    // JSON wrapper classes
    [Serializable]
    public class OsmElement
    {
        public string type;
        public long id;
        public double lat, lon;
        public List<long> nodes;
        public Dictionary<string, string> tags;
        public List<OsmGeometry> geometry;
        public OsmCenter center;
        public OsmBounds bounds;
    }

    /// <summary>
    /// Field names match the lowercase JSON keys they are read from, so renaming a field breaks
    /// loading.
    /// </summary>
    [Serializable]
    public class OsmGeometry
    {
        public double lat;
        public double lon;
    }

    [Serializable]
    public class OsmCenter
    {
        public double lat;
        public double lon;
    }

    [Serializable]
    public class OsmBounds
    {
        public double minlat;
        public double minlon;
        public double maxlat;
        public double maxlon;
    }
}
