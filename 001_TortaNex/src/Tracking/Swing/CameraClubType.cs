/*
 * Club category that the camera reports, either Driver or Iron.
 */
namespace TortaNex.Tracking.Swing
{
    public enum CameraClubType
    {
        Driver,
        Iron
    }
}
