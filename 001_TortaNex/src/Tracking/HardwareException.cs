using System;

namespace TortaNex.Tracking
{
    /// <summary>
    /// A fault reported by a tracking device or camera.
    /// </summary>
    public class HardwareException : Exception
    {
        public HardwareException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A device that failed to initialise, with the part that failed and its error code.
    /// </summary>
    public class HardwareInitException : HardwareException
    {
        public enum ErrorSource
        {
            Camera
        }

        public ErrorSource Where { get; }

        public int ErrorCode { get; }

        public HardwareInitException(ErrorSource where, int errorCode, string message) : base(message)
        {
            Where = where;
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Carries a camera hardware fault to the system interface.
    /// </summary>
    public class HardwareExceptionThrownEventArgs : EventArgs
    {
        public string Message { get; }

        public HardwareExceptionThrownEventArgs(string message)
        {
            Message = message;
        }
    }
}
