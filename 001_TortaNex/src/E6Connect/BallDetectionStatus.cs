/*
 * Whether no ball, one ball or several balls were detected.
 */
namespace TortaNex.E6Connect
{
    public enum BallDetectionStatus
    {
        NotDetected,
        Detected,
        MultipleDetected
    }
}
