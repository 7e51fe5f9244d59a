/*
 * Ball detection state; Ready equals OneBallDetected and Connected equals NotDetected, so each
 * pair compares equal.
 */
namespace TortaNex.Tracking
{
    public enum CameraBallDetectionStatus
    {
        NotDetected = 0,
        OneBallDetected = 1,
        MultipleBallsDetected = 2,
        Ready = OneBallDetected,
        Connected = NotDetected
    }
}
