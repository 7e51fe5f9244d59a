/*
 * Number of balls found, with explicit values 0 to 3.
 */
namespace TortaNex.Tracking
{
    public enum BallFindResult
    {
        NO_BALL                 =   0,
        ONE_BALL                =   1,
        MULTIPLE_BALLS          =   2,
        PLACEHOLDER_FRESH       =   3
    }
}
