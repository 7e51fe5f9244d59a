/*
 * Shot-complete notice with no payload besides its "shotcomplete" tag.
 */
using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class LaunchMonitorShotCompleteMessage
    {
        public string Type { get; set; } = "shotcomplete";
        public LaunchMonitorShotCompleteMessage() { }

    }
}
