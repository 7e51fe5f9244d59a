/*
 * Whether tracking calculates golf shots or multi-sport shots.
 */
namespace TortaNex.Tracking
{
    public enum TrackingCalculationMode
    {
        GolfShot,
        MultiSportShot
    }
}
