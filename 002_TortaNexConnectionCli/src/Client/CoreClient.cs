using System;
using TortaNex.Client.Messaging;
using TortaNex.Messaging.Models;
using TortaNex.Tracking;

namespace TortaNex.Client
{
    // Issue G (#9) writes this client.
    public class CoreClient
    {
        public event EventHandler<ReceivedGeneralMessageEventArgs> GeneralMessageReceived;
        public event EventHandler<ReceivedGeneralMessageEventArgs> ResponseMessageReceived;
        public event EventHandler<ReceivedShotMessageEventArgs> ShotMessageReceived;
        public event EventHandler<ReceivedShotMessageEventArgs> ShotUpdateMessageReceived;
        public event EventHandler<ReceivedCameraDetectionStatusEventArgs> CameraDetectionStatusReceived;
        public event EventHandler<ReceivedBoothDataEventArgs> BoothDataMessageReceived;
        public event EventHandler<ReceivedMessageRawOutputEventArgs> MessageRawOutputReceived;
        public event EventHandler<ReceivedGeneralMessageEventArgs> GameMessageReceived;
        public event EventHandler<ReceivedErrorCommMessageEventArgs> ErrorMessageReceived;

        public CoreClient(string appKey, object owner, string address, int port)
        {
        }

        public void Connect() => throw new NotImplementedException("issue G");
        public void Disconnect(bool sendDisconnect) => throw new NotImplementedException("issue G");
        public void SendStartStopTracking(bool start) => throw new NotImplementedException("issue G");
        public void SendPlayerRightLeftHanded(bool rightHanded) => throw new NotImplementedException("issue G");
        public void SetPuttingMode(bool enabled, float distanceToPinFeet, bool forceIonPutting) => throw new NotImplementedException("issue G");
        public void RequestBoothDataMessage() => throw new NotImplementedException("issue G");
        public void GetLastError() => throw new NotImplementedException("issue G");
        public void SendShotCompleteMessage(int simId, float distanceToPin, float carryDistance, float totalDistance, bool ballInHole, BallLocation ballLocation, ShotMessage shotMessage, float sideCarry, float sideTotal, float apex, float curve, float airTime) => throw new NotImplementedException("issue G");
    }
}
