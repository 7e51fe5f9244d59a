/*
 * Plain holder for a club's name and its five base shot values, with no behaviour of its own.
 */
namespace TortaNex.AutoShooter
{
    public class ClubDefaults
    {
        public string ClubName { get; set; }
        public float BallSpeed { get; set; }
        public float BallDirection { get; set; }
        public float LaunchAngle { get; set; }
        public float SpinAxis { get; set; }
        public float SpinRate { get; set; }
    }
}
