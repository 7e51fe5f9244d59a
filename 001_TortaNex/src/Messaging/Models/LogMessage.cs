using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    /// <summary>
    /// Log entry for transport; TypeInt carries the numeric kind while Type stays the fixed name.
    /// </summary>
    public class LogMessage
    {
        public string Type { get; set; } = "LogMessage";
        public int TypeInt { get; set; }
        public long Timestamp { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string Origin { get; set; }
        public string Command { get; set; }
        public string Content { get; set; }
        public bool SentMessage { get; set; }

        /// <summary>
        /// No parameterless constructor, so deserializers must be able to bind to this one; its
        /// parameter names match TypeInt and Timestamp.
        /// </summary>
        public LogMessage(int typeInt, long timestamp)
        {
            TypeInt = typeInt;
            Timestamp = timestamp;
        }
    }
}
