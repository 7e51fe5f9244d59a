/*
 * Groups the tracking, camera and raw camera readings of one shot with its completion data, under
 * a sim ID, a shot ID and a timestamp.
 */
using TortaNex.Tracking;
using System;


namespace TortaNex.Messaging.Models
{
    public class FullShotMessage
    {
        public string Type { get; set; } = "ShotMessageFull";
        public string SimID { get; set; } 
        public long ShotID { get; set; } 
        public long Timestamp { get; set; }
        public ShotMessage TracksMessage { get; set; }
        public ShotMessage CamMessage { get; set; }
        public ShotMessage CamMessageRaw { get; set; }

        public ShotCompleteMessage CompletedMessage { get; set; }

        /// <summary>
        /// All four nested messages are created here, so their fields can be set without null
        /// checks; each starts with its own defaults.
        /// </summary>
        public FullShotMessage() {
            TracksMessage = new ShotMessage();
            CamMessage = new ShotMessage();
            CamMessageRaw = new ShotMessage();
            CompletedMessage = new ShotCompleteMessage();
        }
    }

}
