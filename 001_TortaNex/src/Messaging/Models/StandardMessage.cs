/*
 * General message with a type, a text and an optional command. The two filling constructors stamp
 * Time with the current local time; the empty one leaves Time at 0 and the strings null.
 */
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class StandardMessage
    {
        public string Type { get; set; }

        public long Time { get; set; }//Timestamp

        public string Message{ get; set; }

        public string Command { get; set; }

        public StandardMessage() { }
        public StandardMessage(string type, string message)
        {
            Type = type;
            Time = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
            Message = message;
        }

        /// <summary>
        /// Same as the two-argument form plus Command, which that form leaves null.
        /// </summary>
        public StandardMessage(string type, string message, string command)
        {
            Type = type;
            Time = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
            Message = message;
            Command = command;
        }
    }
}
