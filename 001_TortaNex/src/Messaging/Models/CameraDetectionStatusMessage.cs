/*
 * Camera detection status message. Both constructors stamp Time with the current local time
 * through MathHelper; the second also sets the ball status, the target line offset and the mount
 * location.
 */
using System;
using System.Net.Sockets;


namespace TortaNex.Messaging.Models
{
    public class CameraDetectionStatusMessage
    {
        /// <summary>
        /// Has no setter, so every instance keeps this tag.
        /// </summary>
        public string Type { get; } = "cameraDetectionStatus";
        public long Time { get; set; }
        public int CameraBallDetectionStatus { get; set; }
        public double TargetLineOffset { get; set; }
        public int CameraMountLocation { get; set; }
        public CameraDetectionStatusMessage()
        {
            Time = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
        }

        public CameraDetectionStatusMessage(int ballStatus, double targetLineOffset, int cameraMountLocation)
        {
            Time = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
            CameraBallDetectionStatus = ballStatus;
            TargetLineOffset = targetLineOffset;
            CameraMountLocation = cameraMountLocation;
        }
    }
}
