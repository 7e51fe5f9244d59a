using System;

namespace TortaNex.Tracking
{
    /// <summary>
    /// A change of the ball seen on the tee, with the ball's offset from the target line.
    /// </summary>
    public class BallStatusEventArgs : EventArgs
    {
        public CameraBallDetectionStatus Status { get; }

        public float TargetLineOffset { get; }

        public string Message { get; } = "";

        public BallStatusEventArgs(CameraBallDetectionStatus status, float targetLineOffset)
        {
            Status = status;
            TargetLineOffset = targetLineOffset;
        }
    }
}
