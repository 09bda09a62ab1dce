using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RENMETO.Data
{
    // Parses OSM tags into game-ready building / road attributes
    public static class OsmTags
    {
        /// <summary>
        /// Fixed seed, so fallback heights and colours repeat in the same call order from one
        /// start.
        /// </summary>
        private static System.Random rng = new System.Random(12345);
        private static readonly object rngLock = new object();
        public static float ParseHeight(Dictionary<string, string> tags, string fallbackType)
        {
            if (tags != null)
            {
                if (tags.ContainsKey("height"))
                {
                    string h = tags["height"];
                    string num = "";
                    // Keeps only digits and dots, so "12 m" becomes 12; "1,5" becomes 15, and a
                    // minus sign is dropped.
                    for (int i = 0; i < h.Length; i++) if (char.IsDigit(h[i]) || h[i] == '.') num += h[i];
                    float fh;
                    // Heights outside the open range (1, 500) fall through to the levels tags.
                    if (float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out fh) && fh > 1f && fh < 500f) return fh;
                }
                if (tags.ContainsKey("building:levels"))
                {
                    float levels;
                    // Assumes 3 m per level: 4 levels gives 12 m.
                    if (float.TryParse(tags["building:levels"], NumberStyles.Float, CultureInfo.InvariantCulture, out levels) && levels > 0 && levels < 150) return levels * 3f;
                }
                if (tags.ContainsKey("levels"))
                {
                    float levels;
                    if (float.TryParse(tags["levels"], NumberStyles.Float, CultureInfo.InvariantCulture, out levels) && levels > 0 && levels < 150) return levels * 3f;
                }
            }
            // sensible fallback per type
            float result = 8f;
            lock (rngLock)
            {
                if (fallbackType == "skyscraper") result = 60f + (float)rng.NextDouble() * 80f;
                else if (fallbackType == "commercial") result = 12f + (float)rng.NextDouble() * 18f;
                else if (fallbackType == "residential") result = 8f + (float)rng.NextDouble() * 10f;
                else if (fallbackType == "house") result = 4.5f + (float)rng.NextDouble() * 3.5f;
                else if (fallbackType == "industrial") result = 7f + (float)rng.NextDouble() * 8f;
                else if (fallbackType == "civic") result = 10f + (float)rng.NextDouble() * 14f;
                else if (fallbackType == "religious") result = 12f + (float)rng.NextDouble() * 18f;
                else if (fallbackType == "agricultural") result = 5f + (float)rng.NextDouble() * 7f;
                else if (fallbackType == "transport") result = 6f + (float)rng.NextDouble() * 10f;
                else if (fallbackType == "stadium") result = 12f + (float)rng.NextDouble() * 12f;
                else result = 6f + (float)rng.NextDouble() * 10f;
            }
            // Floor of 4 m; every branch above already gives at least 4.5, so this only guards
            // later range changes.
            return Mathf.Max(4f, result);
        }

   public static string ClassifyBuilding(Dictionary<string, string> tags, float heightHint)
        {
            if (tags == null) return "residential";
            string raw = "";
            // Tag values are compared lower-case and trimmed; a missing tag leaves an empty string
            // and goes to the height hint.
            if (tags.ContainsKey("building")) raw = tags["building"].ToLower().Trim();
            // exact OSM values
            if (raw == "skyscraper" || raw == "tower" || raw == "skyscarper") return "skyscraper";
            if (raw == "commercial" || raw == "retail" || raw == "office" || raw == "supermarket" || raw == "shop") return "commercial";
            if (raw == "apartments" || raw == "residential" || raw == "dormitory" || raw == "terrace") return "residential";
            // small houses — DO NOT collapse into residential
            if (raw == "house" || raw == "detached" || raw == "semi" || raw == "semidetached_house" || raw == "hut" || raw == "cabin" || raw == "bungalow") return "house";
            if (raw == "industrial" || raw == "warehouse" || raw == "hangar" || raw == "shed" || raw == "garage" || raw == "garages") return "industrial";
            if (raw == "church" || raw == "chapel" || raw == "cathedral" || raw == "mosque" || raw == "temple" || raw == "synagogue") return "religious";
            if (raw == "school" || raw == "hospital" || raw == "civic" || raw == "public" || raw == "government" || raw == "library" || raw == "fire_station" || raw == "police") return "civic";
            if (raw == "barn" || raw == "farm_auxiliary" || raw == "stable" || raw == "cowshed" || raw == "greenhouse" || raw == "farm") return "agricultural";
            if (raw == "train_station" || raw == "transportation" || raw == "bus_station" || raw == "carport" || raw == "parking") return "transport";
            if (raw == "stadium" || raw == "sports_centre" || raw == "sports_hall" || raw == "grandstand") return "stadium";
            // height hint fallback (driven by real height/levels when tagged)
            if (heightHint > 55) return "skyscraper";
            if (heightHint > 25) return "commercial";
            if (heightHint < 9) return "house";
            return "residential";
        }

   /// <summary>
   /// Width in metres before scaling; null and unknown types get 5 m.
   /// </summary>
   public static float RoadWidth(string highway)
        {
            if (highway == null) return 5f;
            highway = highway.ToLower();
            if (highway == "motorway" || highway == "trunk" || highway == "motorway_link") return 11f;
            if (highway == "primary" || highway == "primary_link") return 9f;
            if (highway == "secondary" || highway == "secondary_link") return 7.5f;
            if (highway == "tertiary" || highway == "tertiary_link") return 6.5f;
            if (highway == "unclassified") return 5.5f;
            if (highway == "residential" || highway == "living_street") return 5f;
            if (highway == "service" || highway == "track" || highway == "driveway") return 3.5f;
            if (highway == "footway" || highway == "path" || highway == "steps" || highway == "cycleway" || highway == "pedestrian") return 1.5f;
            return 5f;
        }
        public static Color ColorForBuilding(string type)
        {
            // The same shift is added to all three channels, so the tint keeps its hue and only
            // brightness moves by up to 0.04.
            float jitter = (float)rng.NextDouble() * 0.08f - 0.04f;
            if (type == "skyscraper") return new Color(0.62f + jitter, 0.66f + jitter, 0.72f + jitter);
            if (type == "commercial") return new Color(0.78f + jitter, 0.72f + jitter, 0.62f + jitter);
            if (type == "residential") return new Color(0.84f + jitter, 0.80f + jitter, 0.74f + jitter);
            if (type == "house") return new Color(0.86f + jitter, 0.82f + jitter, 0.76f + jitter);
            if (type == "industrial") return new Color(0.62f + jitter, 0.62f + jitter, 0.64f + jitter);
            if (type == "civic") return new Color(0.78f + jitter, 0.72f + jitter, 0.60f + jitter);
            if (type == "religious") return new Color(0.84f + jitter, 0.80f + jitter, 0.70f + jitter);
            if (type == "agricultural") return new Color(0.62f + jitter, 0.50f + jitter, 0.34f + jitter);
            if (type == "transport") return new Color(0.64f + jitter, 0.66f + jitter, 0.66f + jitter);
            if (type == "stadium") return new Color(0.38f + jitter, 0.56f + jitter, 0.62f + jitter);
            return new Color(0.80f + jitter, 0.78f + jitter, 0.74f + jitter);
        }
        public static Color RoofColorFor(string type)
        {
            // For houses and residential: 40% terracotta, 30% grey, 30% dark; other types ignore r
            // but still use up a draw.
            float r = (float)rng.NextDouble();
            if (type == "house" || type == "residential")
            {
                if (r < 0.4f) return new Color(0.55f, 0.28f, 0.18f); // terracotta tile
                if (r < 0.7f) return new Color(0.42f, 0.36f, 0.32f); // gray shingle
                return new Color(0.35f, 0.33f, 0.33f); // dark shingle
            }
            if (type == "industrial") return new Color(0.38f, 0.38f, 0.40f);
            if (type == "agricultural") return new Color(0.32f, 0.27f, 0.20f);
            if (type == "religious") return new Color(0.42f, 0.36f, 0.28f);
            return new Color(0.36f, 0.36f, 0.38f);
        }

   /// <summary>
   /// Unlike RoadWidth, this compares case-sensitively and gives the _link types the default
   /// colour.
   /// </summary>
   public static Color ColorForRoad(string hw)
        {
            if (hw == "motorway" || hw == "trunk") return new Color(0.16f, 0.16f, 0.17f);
            if (hw == "primary" || hw == "secondary") return new Color(0.19f, 0.19f, 0.20f);
            if (hw == "footway" || hw == "path" || hw == "steps" || hw == "cycleway") return new Color(0.42f, 0.38f, 0.34f);
            return new Color(0.22f, 0.22f, 0.23f);
        }
    }
}
