/*
 * Turns OpenStreetMap tag dictionaries into the values a scene builder needs: building heights,
 * building categories, road widths, and building, roof and road colors. ParseHeight reads numeric
 * tags through TryGetNumber, and when none is usable it draws a random height from a range that
 * depends on the category. The category strings returned by ClassifyBuilding are the same keys
 * that ParseHeight, ColorForBuilding and RoofColorFor switch on. All randomness comes from one
 * seeded generator shared behind a lock, so results depend on the order in which callers make
 * these calls.
 */
using UnityEngine;
using Random = System.Random;
using System.Collections.Generic;

namespace RENMETO.Data
{
    public static class OsmTags
    {
        /// <summary>
        /// The seed is fixed, so a run starts from the same sequence each time. System.Random is
        /// not thread-safe, so every draw below takes rngLock first.
        /// </summary>
        static Random rng = new Random(12345);
        static readonly object rngLock = new object();

        // Parse "35 ft" / "10.5 m" / "10.5" into meters. Returns false if unparseable.
        static bool TryGetNumber(Dictionary<string, string> tags, string key, out bool isFeet, out float meters)
        {
            isFeet = false; meters = 0f;
            // A null dictionary, a missing key or an empty value returns false, and the outputs
            // stay at false and 0.
            if (tags == null || !tags.TryGetValue(key, out var v) || string.IsNullOrEmpty(v)) return false;
            string s = v.ToLowerInvariant();
            // A feet marker anywhere in the text counts, so "35 ft" and "35'" are both read as
            // feet.
            isFeet = s.Contains("ft") || s.Contains("feet") || s.Contains("'");
            // extract leading number
            string num = "";
            // Every digit and dot in the string is collected, not just a leading run. A comma
            // becomes a decimal point only while no point has been seen yet, so "10,5 m" yields
            // "10.5".
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsDigit(c) || c == '.') num += c;
                else if (c == ',' && num.IndexOf('.') < 0) num += ".";
            }
            // Parsing uses the invariant culture so the dot is the decimal separator whatever the
            // machine locale. It fails when no digits were collected or when several dots build
            // something like "1.2.3".
            if (!float.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float val)) return false;
            // For example, "35 ft" gives 35 × 0.3048 = 10.668 m.
            meters = isFeet ? val * 0.3048f : val;
            return true;
        }

        // Resolve building height from OSM tags with sensible fallbacks.
        public static float ParseHeight(Dictionary<string, string> tags, string fallbackType)
        {
            // Tags are tried in order: height, then building:height, then the level counts. A
            // value outside its range falls through to the next tag rather than being clamped. For
            // example, height "0.5" is rejected, and building:levels "4" then returns 12 m.
            if (tags != null)
            {
                // 1. height=* in meters or feet
                if (TryGetNumber(tags, "height", out _, out float h) && h > 1.5f && h < 1000f) return h;
                // 2. building:height
                if (TryGetNumber(tags, "building:height", out _, out float bh) && bh > 1.5f && bh < 1000f) return bh;
                // 3. levels (3 m per level)
                if (TryGetNumber(tags, "building:levels", out _, out float bl) && bl > 0f && bl < 150f) return bl * 3f;
                // This plain levels key is only reached when building:levels is absent,
                // unparseable or out of range.
                if (TryGetNumber(tags, "levels", out _, out float l) && l > 0f && l < 150f) return l * 3f;
            }
            // 4. Fallback by building type
            float fb = 8f;
            // Each fallback is base plus a uniform draw up to the span. For example, "house" gives
            // 4.5 to 8 m, and an unknown type gives 6 to 16 m.
            lock (rngLock)
            {
                fb = fallbackType switch
                {
                    "skyscraper" => 60f + (float)rng.NextDouble() * 80f,
                    "commercial" => 12f + (float)rng.NextDouble() * 18f,
                    "residential" => 8f + (float)rng.NextDouble() * 10f,
                    "house" => 4.5f + (float)rng.NextDouble() * 3.5f,
                    "industrial" => 7f + (float)rng.NextDouble() * 8f,
                    "civic" => 10f + (float)rng.NextDouble() * 14f,
                    "religious" => 12f + (float)rng.NextDouble() * 18f,
                    "agricultural" => 5f + (float)rng.NextDouble() * 7f,
                    "transport" => 6f + (float)rng.NextDouble() * 10f,
                    "stadium" => 12f + (float)rng.NextDouble() * 12f,
                    _ => 6f + (float)rng.NextDouble() * 10f,
                };
            }
            // The returned height is never below 4 m.
            return Mathf.Max(4f, fb);
        }

        // Map raw OSM building=* tags into our categories
        public static string ClassifyBuilding(Dictionary<string, string> tags, float heightHint)
        {
            // With no tags, the result is "residential" and heightHint is ignored.
            if (tags == null) return "residential";
            string t = "";
            // Without a building key, t stays empty and the switch goes to the height heuristic in
            // the default case.
            if (tags.ContainsKey("building")) t = tags["building"].ToLower().Trim();

            switch (t)
            {
                case "skyscraper":
                case "skyscarper":
                case "tower":
                    return "skyscraper";

                case "commercial":
                case "retail":
                case "office":
                case "supermarket":
                case "shop":
                    return "commercial";

                case "apartments":
                case "residential":
                case "dormitory":
                case "terrace":
                    return "residential";

                case "house":
                case "cabin":
                case "semi":
                case "detached":
                case "bungalow":
                case "semidetached_house":
                case "hut":
                    return "house";

                case "industrial":
                case "hangar":
                case "garage":
                case "shed":
                case "warehouse":
                case "garages":
                    return "industrial";

                case "church":
                case "chapel":
                case "mosque":
                case "temple":
                case "cathedral":
                case "synagogue":
                    return "religious";

                case "government":
                case "civic":
                case "school":
                case "public":
                case "police":
                case "library":
                case "hospital":
                case "fire_station":
                    return "civic";

                case "greenhouse":
                case "stable":
                case "barn":
                case "farm":
                case "cowshed":
                case "farm_auxiliary":
                    return "agricultural";

                case "bus_station":
                case "carport":
                case "parking":
                case "transportation":
                case "train_station":
                    return "transport";

                case "grandstand":
                case "sports_hall":
                case "stadium":
                case "sports_centre":
                    return "stadium";

                // Reached for "yes", the empty string and any unlisted value. The thresholds are
                // strict, so 30 m gives "commercial", exactly 55 m also gives "commercial", and
                // exactly 9 m gives "residential".
                default:
                    // Heuristic on height for generic `yes`
                    if (heightHint > 55f) return "skyscraper";
                    if (heightHint > 25f) return "commercial";
                    if (heightHint < 9f) return "house";
                    return "residential";
            }
        }

        // Road widths in meters by highway value
        public static float RoadWidth(string highway)
        {
            // Null gets the same 5 m as an unknown value.
            if (highway == null) return 5f;
            // Lowercasing lets "Primary" match "primary".
            highway = highway.ToLower();
            return highway switch
            {
                "motorway" or "trunk" or "motorway_link" => 11f,
                "primary" or "primary_link" => 9f,
                "secondary" or "secondary_link" => 7.5f,
                "tertiary" or "tertiary_link" => 6.5f,
                "unclassified" => 5.5f,
                "living_street" or "residential" => 5f,
                "driveway" or "track" or "service" => 3.5f,
                "cycleway" or "steps" or "footway" or "path" or "pedestrian" => 1.5f,
                _ => 5f,
            };
        }

        // Color palette by building class
        public static Color ColorForBuilding(string type)
        {
            float jitter = 0f;
            // The jitter lies in [-0.04, 0.04) and is added equally to all three channels, so it
            // shifts brightness while keeping the tint. With the palette below, channels stay
            // between 0.30 and 0.90.
            lock (rngLock) { jitter = (float)rng.NextDouble() * 0.08f - 0.04f; }
            return type switch
            {
                "skyscraper" => new Color(0.62f + jitter, 0.66f + jitter, 0.72f + jitter),
                "commercial" => new Color(0.78f + jitter, 0.72f + jitter, 0.62f + jitter),
                "residential" => new Color(0.84f + jitter, 0.80f + jitter, 0.74f + jitter),
                "house" => new Color(0.86f + jitter, 0.82f + jitter, 0.76f + jitter),
                "industrial" => new Color(0.62f + jitter, 0.62f + jitter, 0.64f + jitter),
                "civic" => new Color(0.78f + jitter, 0.72f + jitter, 0.60f + jitter),
                "religious" => new Color(0.84f + jitter, 0.80f + jitter, 0.70f + jitter),
                "agricultural" => new Color(0.62f + jitter, 0.50f + jitter, 0.34f + jitter),
                "transport" => new Color(0.64f + jitter, 0.66f + jitter, 0.66f + jitter),
                "stadium" => new Color(0.38f + jitter, 0.56f + jitter, 0.62f + jitter),
                _ => new Color(0.8f + jitter, 0.78f + jitter, 0.74f + jitter),
            };
        }

        // Roof color for pitched roofs
        public static Color RoofColorFor(string type)
        {
            float roll = 0f;
            // The roll is drawn for every type, even those that do not use it, so each call
            // advances the shared generator by one draw.
            lock (rngLock) { roll = (float)rng.NextDouble(); }
            switch (type)
            {
                case "house":
                case "residential":
                    // The roll splits house and residential roofs 40/30/30 across three colors.
                    // For example, a roll of 0.55 picks the second color.
                    if (roll < 0.4f) return new Color(0.55f, 0.28f, 0.18f);
                    if (roll < 0.7f) return new Color(0.42f, 0.36f, 0.32f);
                    return new Color(0.35f, 0.33f, 0.33f);
                case "industrial":
                    return new Color(0.38f, 0.38f, 0.4f);
                case "agricultural":
                    return new Color(0.32f, 0.27f, 0.2f);
                case "religious":
                    return new Color(0.42f, 0.36f, 0.28f);
                default:
                    return new Color(0.36f, 0.36f, 0.38f);
            }
        }

        // Road colors
        public static Color ColorForRoad(string hw)
        {
            // Matching is case-sensitive, unlike RoadWidth, so "Primary" and all link and tertiary
            // values get the default color.
            switch (hw)
            {
                case "motorway":
                case "trunk": return new Color(0.16f, 0.16f, 0.17f);
                case "primary":
                case "secondary": return new Color(0.19f, 0.19f, 0.20f);
                case "cycleway":
                case "steps":
                case "footway":
                case "path": return new Color(0.42f, 0.38f, 0.34f);
                default: return new Color(0.22f, 0.22f, 0.23f);
            }
        }
    }
}
