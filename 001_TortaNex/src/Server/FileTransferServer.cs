using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TortaNex.Server;

/// <summary>
/// Generic file transfer server that can be borrowed for anyone needs a temp
/// file transfer server.
/// </summary>
public class FileTransferServer : IFileTransferServer
{
    private readonly ILogger _logger;

    /// <inheritdoc/>
    public bool ServerIsRunning { get; private set; } = false;

    private byte[] _pendingFile;
    private byte[] _pendingFileBuffer;
    private CancellationTokenSource _cts;
    private CancellationToken _cancellationToken;
    private ISocketServer _server;
    private Task _serverTask;
    private TcpListener _serverSocket;
    private readonly int _maxWaitCounter = 10;
    private readonly int _commPort = 12213;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger"></param>
    public FileTransferServer(ILogger<FileTransferServer> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc/>
    public void StartServer(string callingSource, ISocketServer server)
    {
        _logger.LogTrace("StartServer called with the following args: [callingSource: {CallingSource}, server: <omitted>]", callingSource);
        _server = server;

        try
        {
            _cts = new CancellationTokenSource();
            _cancellationToken = _cts.Token;
            ServerIsRunning = true;

            // There should only be one server running at a time since all sessions are going to be using the ports
            if (_serverTask == null)
            {
                // Only the first call starts the listener. Every call still replaces the
                // cancellation source and sets ServerIsRunning, and StopServer cancels the latest
                // source.
                _serverTask = Task.Run(() => StartServerTask(), _cancellationToken);
            }
            else
            {
                // Many sessions may try to start the server so there may be many instances of this being 
                // hit at the same time. This is somewhat expected for now.
                _server.FMLog("FileServer StartServer called from :" + callingSource, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(@"A(n) {ExceptionType} was caught while starting/running the file transfer server. Details: {@Exception}",
                            ex.GetType(),
                            ex);
        }
    }

    /// <inheritdoc/>
    public void StopServer()
    {
        _logger.LogTrace("StopServer called");

#pragma warning disable CA1416 // This call site is reachable on all platforms
        // The listener is created inside the server task, so this needs that task to have run.
        // Stopping it ends a pending accept with an exception.
        _serverSocket.Stop();
#pragma warning restore CA1416 // This call site is reachable on all platforms

        _cts.Cancel();
        ServerIsRunning = false;
        // A later StartServer starts a new listener.
        _serverTask = null;
    }

    /// <inheritdoc/>
    public void AssignNewFile(string fullFilePath)
    {
        if (System.IO.File.Exists(fullFilePath))
        {
            byte[] fileToSend = System.IO.File.ReadAllBytes(fullFilePath);
            // The contents of this buffer are never read. Only whether it is null is checked, as a
            // sign that a file is ready.
            byte[] fileToSendBuffer = new byte[fileToSend.Length];
            _pendingFile = fileToSend;
            _pendingFileBuffer = fileToSendBuffer;
        }
        else
        {
            // A missing file clears the pending file, so clients get nothing instead of the
            // previous file.
            _pendingFile = null;
            _pendingFileBuffer = null;
        }
    }

    private async Task StartServerTask()
    {
        _logger.LogTrace("StartServerTask called");

        try
        {
            // Listens on all interfaces on one fixed port, which is why only one listener may run
            // per process.
            _serverSocket = new TcpListener(IPAddress.Any, _commPort);
            _serverSocket.Start();

            // Make sure this is registered to allow the 
            // kill of the server if needed
            _cancellationToken.Register(_serverSocket.Stop);

            _server.FMLog("The file transfer server has been started", true);
            _server.Fsi.SetServerStartupStatus(ServerStartupTarget.FileServer, true);

            while (ServerIsRunning && !_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Waits until a client connects
                    using TcpClient client = await _serverSocket.AcceptTcpClientAsync();
                    _server.FMLog("A new client has connected to file transfer server", true);
                    // Sending runs inside the accept loop, so clients are served one at a time. A
                    // client waiting for a file holds up further accepts for up to about a second.
                    TransmitFile(client);
                }
                catch (Exception ex)
                {
                    _logger.LogError(@"A(n) {ExceptionType} was caught while starting/running the file transfer server. Details: {@Exception}",
                                     ex.GetType(),
                                     ex);
                    // A failed accept or send is logged and the loop goes on. It ends only when
                    // the server is stopped or cancelled.
                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(@"A(n) {ExceptionType} was caught while starting/running the file transfer server. Details: {@Exception}",
                             ex.GetType(),
                             ex);
            // Reached if the listener cannot start, for example when the port is already bound.
            _server.Fsi.SetServerStartupStatus(ServerStartupTarget.FileServer, false);
            ServerIsRunning = false;
        }
    }

    private void TransmitFile(TcpClient cl)
    {
        int waitCounter = 0;
        // Waits at most 10 × 100 ms, about one second, for a file. After that the connection
        // closes without any data.
        while ((_pendingFile == null || _pendingFileBuffer == null) && waitCounter < _maxWaitCounter)
        {
            Task.Delay(100).Wait();
            waitCounter++;
        }

        // One read of the file, so a file assigned meanwhile is not mixed with this one.
        var pendingFile = _pendingFile;
        if (pendingFile != null && _pendingFileBuffer != null)
        {
            using NetworkStream serverStream = cl.GetStream();
            serverStream.Write(pendingFile, 0, pendingFile.Length);
            // No length is sent, so the receiver can only find the end of the file by the
            // connection closing.
            serverStream.Close();
        }
    }
}
