/*
 * Camera swing readings: spin values and club values, each group with its own validity flag, plus
 * Clone.
 */
namespace TortaNex.Tracking.Swing
{
    public interface ICameraData
    {
        bool SpinDataIsValid { get; }
        float BackSpin { get; }
        float SideSpin { get; }
        bool ClubDataIsValid { get; }
        float ClubHeadSpeed { get; }
        float ClubFaceAngle { get; }
        float ClubPathAngle { get; }
        CameraClubType ClubType { get; }

        ICameraData Clone();
    }
}
