/*
 * Derives a building kind from its type string and adjusts its height by kind, using a per-id
 * fraction so similar buildings differ, plus an id-based test for thinning buildings out by
 * density.
 */
using RENMETO.Data;

namespace RENMETO.Generation
{
/// <summary>
/// Maps buildings to a kind and a plausible height.
/// </summary>
public static class BuildingClassifier
{
    /// <summary>Maps a building's type tag to a kind; residential when the tag is missing or unknown.</summary>
    public static BuildingKind Classify(BuildingData bd)
    {
        // Null becomes empty and matching ignores case, so "House" and "house" both give House.
        switch ((bd.buildingType ?? "").ToLower())
        {
        case "skyscraper": return BuildingKind.Skyscraper;
        case "commercial": return BuildingKind.Commercial;
        case "house":      return BuildingKind.House;
        case "industrial": return BuildingKind.Industrial;
        case "civic":      return BuildingKind.Civic;
        case "religious":  return BuildingKind.Religious;
        case "agricultural": return BuildingKind.Agricultural;
        case "transport":  return BuildingKind.Transport;
        case "stadium":    return BuildingKind.Stadium;
        default:           return BuildingKind.Residential;
        }
    }

    /// <summary>Scales/clamps a baked height by kind when the data carries no explicit height tags.</summary>
    public static float HeightFor(BuildingData bd, BuildingKind kind)
    {
        float h = (float)bd.height;
        float scale = Variant(bd.id);
        // Any height-like tag leaves the stored height unchanged; a null tag map counts as having
        // none.
        if (bd.tags == null || !(bd.tags.ContainsKey("height") || bd.tags.ContainsKey("building:levels") || bd.tags.ContainsKey("levels")))
        {
            // Only the rule for the given kind can apply; e.g. a Skyscraper at 30 with variant
            // 0.45 becomes 70 + 0.45 × 90 = 110.5.
            if (kind == BuildingKind.Skyscraper && h < 50)
            {
                h = 70f + scale * 90f;
            }

            if (kind == BuildingKind.House && h > 12)
            {
                h = 5f + scale * 4f;
            }

            if (kind == BuildingKind.Civic && h < 10)
            {
                h = 10f + scale * 10f;
            }

            if (kind == BuildingKind.Religious && h < 12)
            {
                h = 12f + scale * 16f;
            }

            if (kind == BuildingKind.Agricultural && h > 16)
            {
                h = 5f + scale * 7f;
            }

            if (kind == BuildingKind.Transport && h < 6)
            {
                h = 6f + scale * 8f;
            }

            if (kind == BuildingKind.Stadium && h < 12)
            {
                h = 12f + scale * 12f;
            }
        }

        return h;
    }

    static float Variant(long id)
    {
        // Gives 0 to 0.99 in steps of 0.01 from the id's last two digits, e.g. 12345 gives 0.45.
        long v = id % 1000;
        if (v < 0) v = -v;
        return (v % 100) / 100f;
    }

    public static bool ShouldSkip(float density, long id)
    {
        // Densities at or above 0.99 keep every building.
        if (density >= 0.99f) return false;
        // Multiplying by a large constant spreads consecutive ids before the remainder; the
        // building is skipped when its fraction exceeds density.
        float v = (id * 2654435761L) % 1000;
        return (v / 1000f) > density;
    }
}
}
