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

        public ReceivedShotDataEventArgs(ShotMessage shotMessage, bool isValidShot, bool fromIon, string source)
        {
            ShotMessage = shotMessage;
            UpdateMessage = isValidShot;
            GoodCamData = fromIon;
            Source = source;
        }
    }
}
