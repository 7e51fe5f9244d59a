using TortaNex.Messaging.Models;
using TortaNex.Server;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Timers;

namespace TortaNex.Server
{
    /// <summary>
    /// Carries a system command received from a sim so subscribers can act on it without parsing
    /// the socket data themselves.
    /// </summary>
    public class SystemCommandReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the sim that sent the data.
        /// </summary>
        public int ClientID { get; private set; }

        /// <summary>
        /// The actual message sent in json format.
        /// </summary>
        public string Message { get; private set; }
        /// <summary>
        /// Command sent for consumption by the client.
        /// </summary>
        public string Command { get; private set; }
        /// <summary>
        /// Values are set once here; the private setters keep handlers from altering what other
        /// subscribers see.
        /// </summary>
        public SystemCommandReceivedEventArgs(int clientID, string message, string command)
        {
            ClientID = clientID;
            Message = message;
            Command = command;
        }
    }

    /// <summary>
    /// Carries a completed shot result together with the sim that reported it.
    /// </summary>
    public class ShotCompleteReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the sim that sent the data.
        /// </summary>
        public int ClientID { get; private set; }

        /// <summary>
        /// The actual message sent in json format.
        /// </summary>
        public ShotCompleteMessage Message { get; private set; }
        /// <summary>
        /// Argument order is message first, then client ID, the reverse of the system command args.
        /// </summary>
        public ShotCompleteReceivedEventArgs(ShotCompleteMessage message, int clientId)
        {
            Message = message;
            ClientID = clientId;
        }
    }
}
