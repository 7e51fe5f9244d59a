/*
 * Where the ball lies, with Unknown as the zero default.
 */
namespace TortaNex.Tracking
{
    public enum BallLocation
    {
        Unknown,
        Green,
        Fairway,
        FirstCutRough,
        Rough,
        Tee,
        Hazard,
        Water,
        Fringe,
        HitStripe
    }
}
