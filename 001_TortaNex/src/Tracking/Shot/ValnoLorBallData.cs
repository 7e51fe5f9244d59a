/*
 * Exposes one ball reading from the native library's TORBENIA_BALL_INFO struct through IBallData,
 * mapping its velocity, tee, screen and collision fields to read-only properties; the struct's
 * backspin field is not exposed.
 */
namespace TortaNex.Tracking.Shot
{
    internal sealed class ValnoLorBallData : IBallData
    {
        private ValnoLorWrapper.TORBENIA_BALL_INFO _hwBallInfo;

        public double VelocityX => _hwBallInfo.vel_x;

        public double VelocityY => _hwBallInfo.vel_y;

        public double VelocityZ => _hwBallInfo.vel_z;

        public double TeeFrameX => _hwBallInfo.tee_x;

        public double TeeFrameY => _hwBallInfo.tee_y;

        public double ScreenFrameX => _hwBallInfo.screen_x;

        public double ScreenFrameY => _hwBallInfo.screen_y;

        /// <summary>
        /// Collision values come from pos_screen_x and pos_screen_y, while the ScreenFrame
        /// properties read screen_x and screen_y.
        /// </summary>
        public double ScreenCollisionX => _hwBallInfo.pos_screen_x;

        public double ScreenCollisionY => _hwBallInfo.pos_screen_y;

        internal ValnoLorBallData(ValnoLorWrapper.TORBENIA_BALL_INFO hwBallInfo)
        {
            _hwBallInfo = hwBallInfo;
        }

        /// <summary>
        /// The struct holds only value fields and is passed by value, so the clone gets its own
        /// copy.
        /// </summary>
        public IBallData Clone()
        {
            return new ValnoLorBallData(_hwBallInfo);
        }
    }
}
