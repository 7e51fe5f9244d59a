/*
 * Wraps one shot and its completion data with sim, game, database, player and session identifiers.
 * The nested messages start null, and SessionID defaults to "0".
 */
using System;
using System.Net.Sockets;


namespace TortaNex.Messaging.Models
{
    public class CloudShotMessage
    {
        public string Type { get; set; } = "ShotMessageCloud";

        public int SimID { get; set; }

        public int GameID { get; set; }
        public int DbID { get; set; }
        public int PlayerID { get; set; }
        public string SessionID { get; set; } = "0";
        public ShotMessage ShotMessage { get; set; }
        public ShotCompleteMessage CompletedMessage { get; set; }

        public CloudShotMessage() { }
    }
}
