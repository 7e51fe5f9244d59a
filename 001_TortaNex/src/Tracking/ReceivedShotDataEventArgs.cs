using System;
using TortaNex.Messaging.Models;

namespace TortaNex.Tracking
{
    /// <summary>
    /// A shot from a tracking or camera handler. UpdateMessage marks a second message that updates
    /// the shot already sent; GoodCamData marks data measured by the camera.
    /// </summary>
    public class ReceivedShotDataEventArgs : EventArgs
    {
        public ShotMessage ShotMessage { get; }

        public bool UpdateMessage { get; }

        public bool GoodCamData { get; }

        public string Source { get; }

        public ReceivedShotDataEventArgs(ShotMessage shotMessage, bool updateMessage, bool goodCamData, string source)
        {
            ShotMessage = shotMessage;
            UpdateMessage = updateMessage;
            GoodCamData = goodCamData;
            Source = source;
        }
    }
}
