/*
 * Shot data passed between tracking, camera and game code. It can be copied two ways:
 * DuplicateMessage clones almost every field and keeps Type, while the copy constructor runs
 * UpdateShot, which retags the copy as "shotUpdateData" and takes a narrower set of tracking and
 * camera values. VerifyGoodNumbers checks the collision point against the configured tracking size
 * and checks the direction against a fixed range.
 */
using System;


namespace TortaNex.Messaging.Models
{
    public class ShotMessage
    {
        public string Type { get; set; } = "shotData";
        public string SystemObject { get; set; } = "tracks";
        public string TrackingUsed { get; set; } = "none";
        public string CamUsed { get; set; } = "none";
        public string ClubUsed { get; set; } = "Unidentified";
        public bool RecommendPuttDetected { get; set; }
        
        public int ShotID { get; set; }
        public int SimID { get; set; }
        public long Timestamp { get; set; }

        //Interface Data
        #region Interface Data
        public float BallSpeed { get; set; } 
        public float LaunchAngle { get; set; }
        public float BallDirection { get; set; }
        public float SpinAxis { get; set; }
        public float SpinRate { get; set; }
        public float ScreenCollisionX { get; set; }
        public float ScreenCollisionY { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        public float ClubAngleFace { get; set; }
        public float ClubAnglePath { get; set; }
        public float ClubHeadSpeed { get; set; }
        public bool DemoHandThrownBall { get; set; }
        public double ThrownBallOriginX { get; set; }
        public double ThrownBallOriginY { get; set; }
        public double ThrownBallOriginZ { get; set; }

        public float VelocityX { get; set; }
        public float VelocityY { get; set; }
        public float VelocityZ { get; set; }

        public float TeeFrameX { get; set; }
        public float TeeFrameY { get; set; }

        public float ScreenFrameX { get; set; }
        public float ScreenFrameY { get; set; }
        #endregion
        public ShotMessage() { }

        /// <summary>
        /// Fields that UpdateShot does not copy keep their defaults here: TrackingUsed, CamUsed,
        /// ClubUsed, ShotID, SimID, Timestamp, RecommendPuttDetected, DemoHandThrownBall and the
        /// thrown-ball origin. So the new instance's TrackingUsed is "none" whatever the source
        /// held.
        /// </summary>
        public ShotMessage(ShotMessage sm)
        {
            UpdateShot(sm);
        }

        /// <summary>
        /// Copies every field into a new instance except ThrownBallOriginX, Y and Z, which come
        /// back as 0. Type stays as on the source, unlike with the copy constructor. All fields are
        /// value types or strings, so changing the copy leaves the source unchanged.
        /// </summary>
        public ShotMessage DuplicateMessage()
        {
            return new ShotMessage
            {
                BackSpin = BackSpin,
                BallDirection = BallDirection,
                BallSpeed = BallSpeed,
                CamUsed = CamUsed,
                ClubAngleFace = ClubAngleFace,
                ClubAnglePath = ClubAnglePath,
                ClubHeadSpeed = ClubHeadSpeed,
                ClubUsed = ClubUsed,
                DemoHandThrownBall = DemoHandThrownBall,
                LaunchAngle = LaunchAngle,
                RecommendPuttDetected = RecommendPuttDetected,
                ScreenCollisionX = ScreenCollisionX,
                ScreenCollisionY = ScreenCollisionY,
                ScreenFrameX = ScreenFrameX,
                ScreenFrameY = ScreenFrameY,
                ShotID = ShotID,
                SideSpin = SideSpin,
                SimID = SimID,
                SpinAxis = SpinAxis,
                SpinRate = SpinRate,
                SystemObject = SystemObject,
                TeeFrameX = TeeFrameX,
                TeeFrameY = TeeFrameY,
                Timestamp = Timestamp,
                TrackingUsed = TrackingUsed,
                Type = Type,
                VelocityX = VelocityX,
                VelocityY = VelocityY,
                VelocityZ = VelocityZ
            };
        }
        /// <summary>
        /// Overwrites this instance with the source's SystemObject, ball, spin, club, velocity and
        /// frame values. A null sm throws NullReferenceException on the first read.
        /// </summary>
        void UpdateShot(ShotMessage sm)
        {
             // Marks the result as an update instead of the default "shotData".
             Type = "shotUpdateData";
            //Trackdata
            SystemObject = sm.SystemObject;
            BallSpeed = sm.BallSpeed;
            LaunchAngle = sm.LaunchAngle;
            BallDirection = sm.BallDirection;
            SpinAxis = sm.SpinAxis;
            SpinRate = sm.SpinRate;
            ScreenCollisionX = sm.ScreenCollisionX;
            ScreenCollisionY = sm.ScreenCollisionY;
            //Camdata
            BackSpin = sm.BackSpin;
            SideSpin = sm.SideSpin;
            ClubAngleFace = sm.ClubAngleFace;
            ClubAnglePath = sm.ClubAnglePath;
            ClubHeadSpeed = sm.ClubHeadSpeed;
            VelocityX = sm.VelocityX;
            VelocityY = sm.VelocityY;
            VelocityZ = sm.VelocityZ;
            TeeFrameX = sm.TeeFrameX;
            TeeFrameY = sm.TeeFrameY;
            ScreenFrameX = sm.ScreenFrameX;
            ScreenFrameY = sm.ScreenFrameY;
        }

        //Verify x,y, and direction is within valid range.
        public bool VerifyGoodNumbers(IFullSystemInterface fsi)
        {
            // Every check runs even after one fails, and any failure makes the result false. X and
            // Y are checked only against upper bounds, so negative coordinates pass. For example,
            // with TrackingWidth 100, ScreenCollisionX 120 fails, while ScreenCollisionX -5
            // passes.
            bool result = true; //result of verification checks.
            // Settings are read through fsi, so fsi, its TortaNexSettings and its TrackingConfig
            // must all be non-null.
            if (ScreenCollisionY > fsi.TortaNexSettings.TrackingConfig.TrackingHeight)
            {
                result = false;
            }
            if (ScreenCollisionX > fsi.TortaNexSettings.TrackingConfig.TrackingWidth)
            {
                result = false;
            }
            // The bounds are inclusive: BallDirection of exactly -50 or 50 passes, and 50.1 fails.
            if (BallDirection < -50 || BallDirection > 50)
            {
                result = false;
            }
            return result;

        }
    }
}
