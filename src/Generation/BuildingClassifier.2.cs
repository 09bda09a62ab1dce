using RENMETO.Data;
using UnityEngine;

namespace RENMETO.Generation
{
    /// <summary>
    /// Sorts OSM buildings into archetype buckets and derives a plausible height when
    /// the data doesn't give one. Pure decision logic (no Unity types) so it can be
    /// unit-tested and tuned independently of the mesh builder.
    /// </summary>
    public static class BuildingClassifier
    {
        public static BuildingKind Classify(BuildingData bd)
        {
            // A null type becomes empty and, like any unknown type, falls through to Residential.
            string t = (bd.buildingType ?? "").ToLower();
            if (t == "skyscraper") return BuildingKind.Skyscraper;
            if (t == "commercial") return BuildingKind.Commercial;
            if (t == "house") return BuildingKind.House;
            if (t == "industrial") return BuildingKind.Industrial;
            if (t == "civic") return BuildingKind.Civic;
            if (t == "religious") return BuildingKind.Religious;
            if (t == "agricultural") return BuildingKind.Agricultural;
            if (t == "transport") return BuildingKind.Transport;
            if (t == "stadium") return BuildingKind.Stadium;
            return BuildingKind.Residential;
        }

        /// <summary>
        /// Explicit height/levels from the data win; otherwise we infer by archetype.
        /// </summary>
        public static float HeightFor(BuildingData bd, BuildingKind kind)
        {
            float h = (float)bd.height;
            float variant = Variant(bd.id);

            // Any of these tags means the stored height is trusted as is, even if it is zero.
            bool explicitTag = bd.tags != null &&
                (bd.tags.ContainsKey("height") || bd.tags.ContainsKey("building:levels") || bd.tags.ContainsKey("levels"));

            if (!explicitTag)
            {
                // Each rule only fires when the height is implausible for the kind; other kinds
                // keep the data height.
                if (kind == BuildingKind.Skyscraper && h < 50f)
                    h = 70f + variant * 90f;          // 70-160 m towers

                if (kind == BuildingKind.House && h > 12f)
                    h = 5f + variant * 4f;            // houses stay low

                if (kind == BuildingKind.Civic && h < 10f)
                    h = 10f + variant * 10f;          // 3-5 store civic buildings

                if (kind == BuildingKind.Religious && h < 12f)
                    h = 12f + variant * 16f;          // spires 12-28 m

                if (kind == BuildingKind.Agricultural && h > 16f)
                    h = 5f + variant * 7f;            // barns 5-12 m

                if (kind == BuildingKind.Transport && h < 6f)
                    h = 6f + variant * 8f;            // 2-3 store transport hub

                if (kind == BuildingKind.Stadium && h < 12f)
                    h = 12f + variant * 12f;          // stands 12-24 m
            }

            return h;
        }

        // Deterministic 0..1 value from a building id so each one is stable but distinct.
        private static float Variant(long id)
        {
            // The sign is dropped after the modulo, so ids -1234 and 1234 both give 234, then 34,
            // so 0.34.
            long r = id % 1000;
            if (r < 0) r = -r;
            // Only the last two digits matter, so the value ranges 0 to 0.99 in steps of 0.01.
            return (r % 100) / 100f;
        }

        /// <summary>Whether to skip a building to reach the requested density (0-1).</summary>
        public static bool ShouldSkip(float density, long id)
        {
            // At 0.99 or above nothing is skipped, which avoids dropping the roughly 1% that would
            // exceed it.
            if (density >= 0.99f) return false;
            // The product can overflow and the remainder can be negative, giving rand down to
            // -0.999; negative values are never skipped.
            float rand = ((id * 2654435761L) % 1000) / 1000f; // hash-ish, stable per building
            // A building is kept when its hash value is at most density, so about that fraction
            // survives.
            return rand > density;
        }
    }
}
