/*
 * Defines two layers of plain data: serializable classes whose lowercase fields mirror the element
 * list of an Overpass API response, and per-tile containers that hold buildings, roads and parking
 * lots as point lists with their tags.
 */
using System;
using System.Collections.Generic;

namespace RENMETO.Data
{
    [Serializable]
    public class OverpassResponse
    {
        public List<OsmElement> elements;
    }
    [Serializable]
    public class OsmElement
    {
        public string type;
        public long id;
        public double lat;
        public double lon;
        /// <summary>
        /// Nodes, tags, geometry, center and bounds have no initializers, so they stay null unless
        /// whatever fills the object sets them.
        /// </summary>
        public List<long> nodes;
        public Dictionary<string, string> tags;
        public List<OsmGeometry> geometry;
        public OsmCenter center;
        public OsmBounds bounds;
    }
    [Serializable]
    public class OsmGeometry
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
    [Serializable]
    public class OsmCenter
    {
        public double lat;
        public double lon;
    }

    // === Parsed structures ===
    public class ParsedTile
    {
        public string tileId;
        public double centerLat, centerLon;
        /// <summary>
        /// The three collections start empty rather than null, so callers can add to them or loop
        /// over them directly.
        /// </summary>
        public List<BuildingData> buildings = new List<BuildingData>();
        public List<RoadData> roads = new List<RoadData>();
        public List<ParkingData> parkingLots = new List<ParkingData>();
    }
    public class BuildingData
    {
        public long id;
        /// <summary>
        /// Each point is a double array, and the list begins empty.
        /// </summary>
        public List<double[]> footprint = new List<double[]>();
        public Dictionary<string, string> tags;
        public double height;
        public string buildingType;
    }
    public class RoadData
    {
        public long id;
        public List<double[]> points = new List<double[]>();
        public string highwayType;
        public Dictionary<string, string> tags;
    }
    public class ParkingData
    {
        public long id;
        public List<double[]> footprint = new List<double[]>();
        public Dictionary<string, string> tags;
    }
}
