using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    /// <summary>
    /// Player details shown with shots; defaults avoid null names, IDs and clubs.
    /// </summary>
    public class PlayerDataMessage
    {
        //Data shared via the interface
        public long Time { get; set; } //Timestamp
        public string Type { get; set; } = "PlayerDataMessage";
        public string PlayerName { get; set; } = "None";
        /// <summary>
        /// The ID format varies by source, so it is kept as free text.
        /// </summary>
        public string UserID { get; set; } = "0"; //Could be phone number, email, username, id number, etc.
        public string Handedness { get; set; } = "Right";
        public string Club { get; set; } = "Unknown";
        public PlayerDataMessage() { }

    }
}
