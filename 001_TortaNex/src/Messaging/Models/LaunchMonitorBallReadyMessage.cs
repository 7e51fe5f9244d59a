/*
 * Ball-ready notice tagged "ballready"; ReadyState is false until set.
 */
using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class LaunchMonitorBallReadyMessage
    {
        public string Type { get; set; } = "ballready";
        public bool ReadyState { get; set; }
        public LaunchMonitorBallReadyMessage() { }

    }
}
