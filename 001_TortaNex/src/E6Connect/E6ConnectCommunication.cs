using System;
using TortaNex.Handlers;
using TortaNex.Server;

namespace TortaNex.E6Connect
{
    // Issue F (#8) writes this client.
    internal class E6ConnectCommunication
    {
        public delegate void ConnectionResultDelegate(bool success, string message);

        public event EventHandler<ShotCompleteReceivedEventArgs> ShotCompleteReceived;

        public bool Connected { get; private set; }

        public bool IonPuttingEnabled { get; set; }

        public IFullSystemInterface Fsi { get; set; }

        public void UpdateBoothData() => throw new NotImplementedException("issue F");
        public void SendConfigDataMessage(bool ionPuttingEnabled) => throw new NotImplementedException("issue F");
        public void SetConnectedDelegate(ConnectionResultDelegate connectionResult) => throw new NotImplementedException("issue F");
        public void StartConnection() => throw new NotImplementedException("issue F");
        public void DisconnectConnection() => throw new NotImplementedException("issue F");
        public void SendFormattedMessage(ManagedGames.E6CCommand command, string json, bool goodCamData) => throw new NotImplementedException("issue F");
    }
}
