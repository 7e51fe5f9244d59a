/*
 * File server contract; StartServer receives the socket server it runs alongside.
 */
namespace TortaNex.Server
{
    public interface IFileTransferServer
    {
        bool ServerIsRunning { get; }
        void StartServer(string callingSource, ISocketServer server);
        void StopServer();
        void AssignNewFile(string filePath);
    }
}
