using System.Collections.Generic;
using RENMETO.Core;

namespace RENMETO.Data
{
    /// <summary>
    /// Parsed form of one tile, kept in TileCache's parsed LRU under tileId. Its lists start empty,
    /// not null.
    /// </summary>
    public class ParsedTile
    {
        public string tileId;
        public double centerLat;
        public double centerLon;
        public List<BuildingData> buildings = new List<BuildingData>();
        public List<RoadData> roads = new List<RoadData>();
        public List<ParkingData> parkingLots = new List<ParkingData>();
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
