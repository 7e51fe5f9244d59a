/*
 * Launch monitor shot readings held as doubles, with a conversion into the shared ShotMessage
 * shape.
 */
namespace TortaNex.Messaging.Models
{
    public class LaunchMonitorShotMessage
    {

        public double ClubSpeed { get; set; }
        public double BallSpeed { get; set; }
        public double SmashFactor { get; set; }
        public double AttackAngle { get; set; }
        public double ClubPath { get; set; }
        public double LaunchAngle { get; set; }
        public double FaceAngle { get; set; }
        public double SpinRate { get; set; }
        public double SpinAxis { get; set; }
        public double CarryDistance { get; set; }
        public double TotalDistance { get; set; }
        public double Side { get; set; }
        public double SideTotal { get; set; }

        public LaunchMonitorShotMessage() { }

        /// <summary>
        /// Narrows each value it uses to float and marks both SystemObject and TrackingUsed as
        /// "launchmonitor". FaceAngle goes into BallDirection. SmashFactor, AttackAngle, the
        /// distances and the side values are not carried over, and every other ShotMessage field
        /// keeps its default.
        /// </summary>
        public ShotMessage ConvertToShotMessage()
        {
            return new ShotMessage
            {
                SystemObject = "launchmonitor",
                TrackingUsed = "launchmonitor",
                LaunchAngle = (float)LaunchAngle,
                BallSpeed = (float)BallSpeed,
                SpinAxis = (float)SpinAxis,
                SpinRate = (float)SpinRate,
                BallDirection = (float)FaceAngle,
                ClubHeadSpeed = (float)ClubSpeed,
                ClubAnglePath = (float)ClubPath
            };
        }
    }
}
