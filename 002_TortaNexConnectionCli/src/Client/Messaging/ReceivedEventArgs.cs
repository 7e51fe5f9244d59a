/*
 * Event arguments that CoreClient raises: the general form carries the message's Type, Message and
 * Command strings, the raw form carries the compact JSON text, and the rest each carry one message
 * decoded from the core's JSON.
 */
using System;
using TortaNex.Messaging.Models;

namespace TortaNex.Client.Messaging
{
    public class ReceivedGeneralMessageEventArgs : EventArgs
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public string Command { get; set; }
    }

    public class ReceivedShotMessageEventArgs : EventArgs
    {
        public ShotMessage ShotMessage { get; set; }
    }

    public class ReceivedCameraDetectionStatusEventArgs : EventArgs
    {
        public CameraDetectionStatusMessage CameraDetectionStatus { get; set; }
    }

    public class ReceivedBoothDataEventArgs : EventArgs
    {
        public SimBoothDataMessage BoothData { get; set; }
    }

    public class ReceivedMessageRawOutputEventArgs : EventArgs
    {
        public string RawMessage { get; set; }
    }

    public class ReceivedErrorCommMessageEventArgs : EventArgs
    {
        public ErrorCommMessage Data { get; set; }
    }
}
