/*
 * Ten building categories; their integer values follow declaration order from zero.
 */
namespace RENMETO.Generation
{
    public enum BuildingKind {
        House,
        Residential,
        Commercial,
        Skyscraper,
        Industrial,
        Civic,
        Religious,
        Agricultural,
        Transport,
        Stadium
    }
}
