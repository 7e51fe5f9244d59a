/*
 * Hardware data envelope. HardwareMessage has slots for tracking data, camera data, a camera
 * detection status and a standard message, plus DataType as an int; all slots start null.
 * HardwareDataTracks carries velocities, tee and screen frame positions, the collision point and
 * launch figures. HardwareDataCamera carries spin and club readings, each group with its own
 * validity flag.
 */
using System;

namespace TortaNex.Messaging.Models
{
    public class HardwareMessage
    {
        public string Type { get; set; } = "HardwareMessage";
        public int DataType { get; set; }
        public HardwareDataTracks TracksData { get; set; }
        public HardwareDataCamera CameraData { get; set; }
        public CameraDetectionStatusMessage CamDetectionStatus { get; set; }
        public StandardMessage Message {get;set;}
        public HardwareMessage() { }
    }

    public class HardwareDataTracks
    {
        public double VelocityX { get; set; }
        public double VelocityY { get; set; }
        public double VelocityZ { get; set; }
        public double TeeFrameX { get; set; }
        public double TeeFrameY { get; set; }
        public double ScreenFrameX { get; set; }
        public double ScreenFrameY { get; set; }
        public double ScreenCollisionX { get; set; }
        public double ScreenCollisionY { get; set; }
        public float LaunchAngle { get; set; }
        public float BallDirection { get; set; }
        public float BallSpeed { get; set; }
        public HardwareDataTracks() { }
    }

    public class HardwareDataCamera
    {
        /// <summary>
        /// Tells whether BackSpin and SideSpin hold readings; both floats are 0 by default either
        /// way.
        /// </summary>
        public bool SpinDataIsValid { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        /// <summary>
        /// Covers the three club figures below; ClubType stays "UNKNOWN" unless it is set.
        /// </summary>
        public bool ClubDataIsValid { get; set; }
        public float ClubHeadSpeed { get; set; }
        public float ClubFaceAngle { get; set; }
        public float ClubPathAngle { get; set; }
        public string ClubType { get; set; } = "UNKNOWN";
        public HardwareDataCamera() { }
    }
}
