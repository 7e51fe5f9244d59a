/*
 * A flat shot result serialized for the swing-catalyst nodes and tagged by its Type string; every
 * value is a float except the integer club type.
 */
namespace TortaNex.Messaging.Models
{
    /// <summary>
    /// A completed shot as the swing-catalyst nodes read it.
    /// </summary>
    public class SwingCatShotMessage
    {
        /// <summary>
        /// Preset so that every serialized instance carries its type name without the sender
        /// setting it.
        /// </summary>
        public string Type { get; set; } = "SwingCatShotMessage";
        public float BackSpin { get; set; }
        public float BallSpeed { get; set; }
        public float Carry { get; set; }
        public float ClubFaceAngle { get; set; }
        public float ClubHeadSpeed { get; set; }
        public float ClubPathAngle { get; set; }
        public int ClubType { get; set; }
        public float DescentAngle { get; set; }
        public float Deviation { get; set; }
        public float DeviationAngle { get; set; }
        public float DisplayBackSpin { get; set; }
        public float DisplayBallSpeed { get; set; }
        public float DisplaySideSpin { get; set; }
        public float DisplayTotalSpin { get; set; }
        public float DistanceToPin { get; set; }
        public float LaunchAngle { get; set; }
        public float LaunchDirection { get; set; }
        public float SideSpin { get; set; }
        public float TotalDistance { get; set; }
        public float TotalSpin { get; set; }
    }
}
