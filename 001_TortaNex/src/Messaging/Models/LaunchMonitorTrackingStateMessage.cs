/*
 * Tracking state report: State holds text and defaults to "Disconnect", while StateInt is a number
 * that starts at 0 and is set separately.
 */
using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class LaunchMonitorTrackingStateMessage
    {
        public string Type { get; set; } = "trackingstate";
        public string State { get; set; } = "Disconnect";
        public int StateInt { get; set; }
        public LaunchMonitorTrackingStateMessage() { }

    }
}
