/*
 * Source that detected a shot, with None as the zero default.
 */
namespace TortaNex.Tracking.Shot
{
    public enum ShotDetectionType
    {
        None,
        Dsp,
        Linescan,
        Dummy,
        LaunchMonitor
    }
}
