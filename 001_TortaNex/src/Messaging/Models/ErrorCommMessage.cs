/*
 * Error report message. Its defaults ("None", "0" and a zeroed timestamp string) cover fields left
 * unset by the empty constructor; the full constructor assigns all five values as given, without
 * checks.
 */
using System;


namespace TortaNex.Messaging.Models
{
    public class ErrorCommMessage
    {
        public string Type { get; set; } = "errorCommMessage";
        public string Message { get; set; } = "None";
        public string ErrorCode { get; set; } = "0";
        public int SeverityLevel { get; set; }
        public bool CriticalFailure { get; set; }
        public string TimeStamp { get; set; } = "0000-00-00 00:00:00";
        public ErrorCommMessage() { }
        public ErrorCommMessage(string message, string errorCode, int severityLevel, bool criticalFailure, string timeStamp)
        {
            Message = message;
            ErrorCode = errorCode;
            SeverityLevel = severityLevel;
            CriticalFailure = criticalFailure;
            TimeStamp = timeStamp;
        }
    }
}
