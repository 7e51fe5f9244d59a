/*
 * Contract for the message server that clients connect to. It starts with a lite-mode flag and an
 * IFullSystemInterface, later exposed as Fsi. It sends to all clients, to one client or to one
 * client type, acknowledges messages, broadcasts files and reports authentication results.
 * Incoming system commands and completed shots reach listeners through the two events.
 */
using System;
using TortaNex.Messaging;

namespace TortaNex.Server
{
    public interface ISocketServer
    {
        bool ServerIsRunning { get; }
        bool MessageDebugging { get; set; }
        IFullSystemInterface Fsi { get; }

        event EventHandler<SystemCommandReceivedEventArgs> SystemCommandReceived;

        event EventHandler<ShotCompleteReceivedEventArgs> ShotCompleteReceived;

        void StartServer(string callingSource, bool liteMode, IFullSystemInterface fsi);

        void StopServer();

        void ClientDisconnects(int   clientId,
            string              source,
            string              message = "");

        IClient RefreshClient(int clientId);

        /// <summary>
        /// Encryption is on by default for both broadcast and direct messages, and DirectMessage
        /// also returns a bool result.
        /// </summary>
        void Broadcast(string message, bool encrypted = true);

        bool DirectMessage(int    clientId,
            string                data,
            bool                  encrypted = true);

        void SendMessageAck(int clientId,
            string type,
            AcknowledgeMessageType ackType);

        void BroadcastFile(string filePath, long fileSize,
            FileTransferType type = FileTransferType.Standard);

        /// <summary>
        /// Overload taking the directory and the file name separately instead of one path.
        /// </summary>
        void BroadcastFile(string directory, string fileName, long fileSize,
            FileTransferType type = FileTransferType.Standard);

        void BroadcastToType(string message,
            ClientType clientType);

        void AuthenticationStatusResponse(int clientId,
            bool status,
            int gameId,
            int simId,
            int accessLevel,
            bool useIonVideoPlayback);

        int PullGameIdForOnlyGameConnected();

        void OnShotCompleteReceived(ShotCompleteReceivedEventArgs e);

        void OnSystemCommandReceived(SystemCommandReceivedEventArgs e);

        void FMLog(string message, bool verbose);

    }
}
