/*
 * Runs a TCP server that accepts client connections, authenticates them by secret key, decodes and
 * routes their JSON messages, and sends replies through a shared outgoing queue. StartServerTask
 * accepts each connection and gives it the next integer id, starting at 1. It then starts
 * HandleClients and SendPing for that id. HandleClients reads, decrypts and splits the stream into
 * JSON messages, and HandleMessage routes each one by its lower-cased type. Outgoing text goes
 * through DirectMessage into _messageQueue, which the RunMessageQueue loop drains onto each
 * client's stream. All these tasks share the dictionaries keyed by client id; ClientDisconnects
 * removes an id from each of them and updates the system state through Fsi.
 */
using TortaNex.Clients;
using TortaNex.Config;
using TortaNex.Crypto;
using TortaNex.Handlers;
using TortaNex.Messaging;
using TortaNex.Messaging.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TortaNex.Server
{
  /// <summary>
  /// One instance owns the listener, every connection's state and the outgoing queue; the
  /// per-client tasks it starts all read and write the fields below.
  /// </summary>
  public class SocketServer : ISocketServer
  {
    #region Private fields

    /// <summary>
    /// Milliseconds between pings to each client. It is also the wait before a client that failed
    /// authentication is disconnected.
    /// </summary>
    private const int PingInterval = 1000; // (1000 = 1 second)
    /// <summary>
    /// Port used when the constructor gets no commPort; the listener binds it on every local
    /// address.
    /// </summary>
    private const int DefaultCommPort = 12212;

    /// <summary>
    /// Gates all encryption in this class: outgoing encryption in DirectMessage, decryption of
    /// registered clients' messages in HandleClients, and session key creation in AuthConnection.
    /// Being readonly, it is fixed for the life of the instance.
    /// </summary>
    private readonly bool _useEndToEndEncryption;
    private readonly int _commPort;
    private readonly ILogger _logger;
    private readonly IAdminDashboardClient _adminDashboardClient;

    /// <summary>
    /// Ends each encrypted frame so HandleClients can split a read that holds several frames;
    /// plaintext JSON is not delimited, because the reader parses back-to-back objects directly.
    /// </summary>
    private readonly string _messageDelimiter = "^^";
    /// <summary>
    /// Marks text from a connection that has no client record yet and whose body is encrypted with
    /// _baseEncrypter; HandleClients strips the tag before decrypting.
    /// </summary>
    private readonly string _encryptedAuthMessageTag = "^@$%^";
    /// <summary>
    /// Shared decrypter for those tagged messages, used before a client has its own session key.
    /// </summary>
    private readonly MessageEncrypt _baseEncrypter = new("<BASE_ENCRYPTION_PASSWORD>");
    /// <summary>
    /// Client records for connections that passed AuthConnection, keyed by the same id as
    /// _clientList. DirectMessage only queues text for ids present here.
    /// </summary>
    private readonly ConcurrentDictionary<int, IClient> _externalClients = [];
    /// <summary>
    /// Outgoing messages waiting for RunMessageQueue, keyed by the sequence number taken from
    /// _messageId.
    /// </summary>
    private readonly ConcurrentDictionary<int, QueueMessage> _messageQueue = [];
    private readonly IFileTransferServer _fileTransferServer;

    private bool _liteMode;
    /// <summary>
    /// Count of clients registered as nodes: RegisterNodeType raises it, and ClientDisconnects
    /// lowers it but not below zero.
    /// </summary>
    private int _nodeCount;
    /// <summary>
    /// Last sequence number handed out by AddMessageToQueue; the first message gets 1.
    /// </summary>
    private int _messageId;
    /// <summary>
    /// Keeps RunMessageQueue looping; StartServerTask sets it and StopServer clears it.
    /// </summary>
    private bool _runMessageQueueTask;
    /// <summary>
    /// Ids of the single client holding each special role, set in ParseClientType. Zero means no
    /// client holds the role, which works because connection ids start at 1. A later client of the
    /// same role overwrites the id.
    /// </summary>
    private int _trackingConnectedClient;
    private int _healthMonitorClient;
    private int _fsosClient;
    private int _fsUpdaterClient;
    /// <summary>
    /// Server-wide cancellation; the callback registered in StartServerTask stops the listener when
    /// it fires. StopServer swaps in a fresh source so the server can be started again.
    /// </summary>
    private CancellationToken _cancellationToken;
    private CancellationTokenSource _cancellationTokenSource = new();
    private TcpListener _serverSocket;
    /// <summary>
    /// Every accepted connection, keyed by its id, with a token source. ClientDisconnects cancels
    /// that source to end the client's read loop and ping loop.
    /// </summary>
    private ConcurrentDictionary<int, (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource)> _clientList = [];
    /// <summary>
    /// Ids that passed the secret key and version checks; command, shotcompletemessage, fsos and
    /// fsupdater messages are refused for any id not in here.
    /// </summary>
    private ConcurrentDictionary<int, TcpClient> _authenticatedClients = [];

    #endregion

    /// <summary>
    /// Only stores dependencies; nothing listens until StartServer is called.
    /// </summary>
    public SocketServer(ILogger<SocketServer> logger,
      IFileTransferServer fileTransferServer,
      IAdminDashboardClient adminDashboardClient,
      int commPort = DefaultCommPort)
    {
      _commPort = commPort;
      _cancellationToken = _cancellationTokenSource.Token;
      _logger = logger;
      _adminDashboardClient = adminDashboardClient;
      _fileTransferServer = fileTransferServer;
    }

    #region Public Properties and Events

    /// <summary>
    /// Both events are raised from HandleMessage on the sending client's read task, so handlers
    /// finish before that client's next read.
    /// </summary>
    public event EventHandler<SystemCommandReceivedEventArgs> SystemCommandReceived;
    public event EventHandler<ShotCompleteReceivedEventArgs> ShotCompleteReceived;

    public bool ServerIsRunning { get; private set; }

    public bool MessageDebugging { get; set; } = false;
    /// <summary>
    /// Set by StartServer. The message handlers and ClientDisconnects call it without a null check,
    /// so it must be set before any client connects.
    /// </summary>
    public IFullSystemInterface Fsi { get; private set; }

    #endregion

    #region Public API methods

    /// <summary>
    /// Returns at once, because the listener is created on a background task. ServerIsRunning is
    /// therefore true before the port is bound, and a bind failure shows up only through
    /// Fsi.SetServerStartupStatus(false).
    /// </summary>
    public void StartServer(string callingSource, bool liteMode, IFullSystemInterface fsi)
    {
      _logger.LogTrace("StartServer called with the following args: [callingSource: {CallingSource}, liteMode: {LiteMode}, fsi: <omitted>]",
        callingSource, liteMode);

      Fsi = fsi;
      _liteMode = liteMode;
      ServerIsRunning = true;
      // Fsi and _liteMode are assigned before the task starts because StartServerTask and the
      // client handlers read them.
      _ = Task.Run(async () => await StartServerTask(callingSource, this), _cancellationToken);
    }

    /// <summary>
    /// Cancelling the server token stops the listener through the callback registered in
    /// StartServerTask, which ends the accept loop with an exception. The client dictionaries are
    /// replaced by new empty ones rather than cleared, so tasks still running no longer find their
    /// ids.
    /// </summary>
    public void StopServer()
    {
      try
      {
        // Stop the message queue
        _runMessageQueueTask = false;

        // Cancel the token
        _cancellationTokenSource.Cancel();

        // Dispose of the CancellationTokenSource to free up memory
        _cancellationTokenSource.Dispose();

        ServerIsRunning = false;

        // Clear the client list
        _clientList = [];
        _authenticatedClients = [];
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while stopping the server. Details: {@Exception}",
          ex.GetType(), ex);
      }
      finally
      {
        // Runs even when cancelling or disposing throws, so a later StartServer always gets a live
        // token.
        _cancellationTokenSource = new CancellationTokenSource();
        _cancellationToken = _cancellationTokenSource.Token;
      }
    }

    /// <summary>
    /// Removes the id from _clientList, _authenticatedClients and _externalClients, then decides
    /// whether the tracking system should keep running. A repeated call for the same id finds
    /// nothing to remove, logs a warning and still runs the shutdown check. msg is only logged.
    /// </summary>
    public void ClientDisconnects(int clientId, string source, string msg = "")
    {
      _logger.LogTrace("ClientDisconnects called with the following args: [clientId: {ClientId}, source: {Source}, msg: {Msg}]",
        clientId, source, msg);

      bool isNode = false;

      try
      {
        FMLog($"ClientDisconnects called from {source} for clientID: {clientId}", verbose: true);

        // Cancelling the client's token source ends its HandleClients read and its SendPing delay;
        // the IsCancellationRequested check keeps a source that is already cancelled from being
        // cancelled again.
        if (_clientList.TryRemove(clientId, out (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource) value))
        {
          value.TcpClient.Dispose();

          if (value.CancellationTokenSource.Token.CanBeCanceled && !value.CancellationTokenSource.IsCancellationRequested)
          {
            value.CancellationTokenSource.Cancel();
            value.CancellationTokenSource.Dispose();
          }
        }
        else
        {
          _logger.LogWarning("Client with Id of {ClientId} was not found in the client list", clientId);
        }

        _authenticatedClients.TryRemove(clientId, out TcpClient authClient);
        authClient?.Dispose();

        // Only registered clients have a role to release. The checks run in order, so a client
        // whose id matches a role slot is not treated as a node or as a game session.
        if (_externalClients.TryRemove(clientId, out IClient exClient))
        {
          if (clientId == _trackingConnectedClient)
          {
            _trackingConnectedClient = 0;
          }
          else if (clientId == _healthMonitorClient)
          {
            _healthMonitorClient = 0;
          }
          else if (clientId == _fsosClient)
          {
            _fsosClient = 0;
          }
          else if (clientId == _fsUpdaterClient)
          {
            _fsUpdaterClient = 0;
          }
          else if (exClient.Type == ClientType.TortaNexNode)
          {
            isNode = true;
          }
          else
          {
            // Any other registered client is treated as a game session ending; false is the
            // counterpart of the true passed in AuthenticationStatusResponse.
            Fsi.LogGameSession(exClient.GameSession, false);
          }

          // Called with true for every registered client that leaves; AuthConnection makes the
          // matching call with false when it registers the client.
          Fsi.SetupNewClient(exClient, true);
          FMLog($"The type of client disconnecting is {exClient.Type}", verbose: true);
        }

        // A departing node only changes the node count; it does not affect whether the tracking
        // system runs.
        if (!isNode)
        {
          // With no connections left, the tracking system is shut down outright.
          if (_clientList.IsEmpty)
          {
            FMLog("Shutting down the tracking system", verbose: false);
            Fsi.DisconnectSystem(false, false);
          }
          else
          {
            bool isGameConnected = false;
            bool useIonVideoPlayback = false;

            // Rebuilds two flags from the connections that remain. Example: a Game client with Ion
            // playback and a health monitor are connected, and the Game client leaves. The monitor
            // is not a Game, so the system is shut down and UseIon3VideoPlayback becomes false.
            foreach (var key in _clientList.Keys)
            {
              if (_externalClients.ContainsKey(key))
              {
                if (_externalClients[key].Type == ClientType.Game)
                {
                  isGameConnected = true;
                }

                if (_externalClients[key].UseIonVideoPlayback)
                {
                  useIonVideoPlayback = true;
                }
              }
            }

            if (!isGameConnected)
            {
              FMLog("Shutting down the tracking system because no 'Game' clients are connected", verbose: true);
              Fsi.DisconnectSystem(false, false);
            }

            // Recomputed from the remaining clients, so this can switch the flag off as well as
            // on; AuthenticationStatusResponse only ever switches it on.
            Fsi.UseIon3VideoPlayback = useIonVideoPlayback;
          }
        }
        else
        {
          // Clamped at zero; FlagNodeConnected then reports whether any node is still counted.
          _nodeCount--;
          if (_nodeCount < 0)
          {
            _nodeCount = 0;
          }

          FlagNodeConnected();
        }

        if (msg.Length > 0)
        {
          _logger.LogDebug("The client disconnection message is {Msg}", msg);
          FMLog($"Client disconnection message: {msg}", verbose: true);
        }
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while disconnecting a client with Id of {ClientId}. Details: {@Exception}",
          ex.GetType(), clientId, ex);
      }
    }

    /// <summary>
    /// Returns the stored record for a registered id, or null for any id that has not finished
    /// authentication or has already disconnected.
    /// </summary>
    public IClient RefreshClient(int clientId)
    {
      if (!_externalClients.ContainsKey(clientId))
      {
        return null;
      }

      return _externalClients[clientId];
    }

    /// <summary>
    /// Loops over every accepted connection, but DirectMessage drops ids without a client record,
    /// so only registered clients actually receive the text.
    /// </summary>
    public void Broadcast(string data, bool encrypt = true)
    {
      foreach (var key in _clientList.Keys)
      {
        DirectMessage(key, data, encrypt);
      }
    }

    /// <summary>
    /// Queues text for one client rather than writing it; true means the text was queued, not
    /// delivered. Ids without a client record, and LaunchMonitor clients, get nothing, and the call
    /// returns false. An id missing from _clientList is treated as gone and disconnected, except 0,
    /// the value of an empty role slot, which is only logged.
    /// </summary>
    public bool DirectMessage(int clientId, string data, bool encrypt = true)
    {
      _logger.LogTrace("DirectMessage called with the following args: [clientId: {ClientId}, data: {Data}, encrypt: {Encrypt}]",
        clientId, data, encrypt);

      bool returnValue = false;

      if (_clientList.TryGetValue(clientId, out (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource) value))
      {
        try
        {
          if (value.TcpClient.Connected)
          {
            if (_externalClients.ContainsKey(clientId) && _externalClients[clientId].Type != ClientType.LaunchMonitor)
            {
              var qm = new QueueMessage();
              var message = data;

              // Encryption needs all three conditions: the caller's request, the server-wide flag
              // and the client's own setting from AuthConnection. Only encrypted text gets the
              // delimiter that HandleClients splits on.
              if (encrypt && _useEndToEndEncryption && _externalClients[clientId].UseEncryption)
              {
                message = _externalClients[clientId].MessageEncrypt.EncryptMessage(data);
                message += _messageDelimiter;
              }

              qm.ClientId = clientId;
              qm.Message = message;

              // AddMessageToQueue runs in the background and is not awaited; returnValue is set
              // without waiting for it.
              _ = Task.Run(() => AddMessageToQueue(qm));

              returnValue = true;
            }
          }
          else
          {
            _logger.LogWarning("Sending a message to the client with Id of {ClientId} failed because the client is no longer connected",
              clientId);
          }
        }
        catch (Exception ex)
        {
          _logger.LogError("A(n) {ExceptionType} was caught while sending a message to the client with Id of {ClientId}. Details: {@Exception}",
            ex.GetType(), clientId, ex);

          // Any exception while preparing the message drops the client entirely.
          ClientDisconnects(clientId, "Sending a message to the client failed");
        }
      }
      else
      {
        if (clientId == 0)
        {
          FMLog($"The client with Id of {clientId} does not exist", verbose: true);
        }
        else
        {
          FMLog($"Removing {clientId}", verbose: true);
          ClientDisconnects(clientId, "Sending a message to the client failed because it was not found");
        }
      }

      return returnValue;
    }

    /// <summary>
    /// Splits the full path for the overload below, which takes the directory and the file name
    /// separately.
    /// </summary>
    public void BroadcastFile(string filePathFull, long fileSize, FileTransferType type = FileTransferType.Standard)
    {
      string filePath = Path.GetDirectoryName(filePathFull);
      string fileName = Path.GetFileName(filePathFull);

      BroadcastFile(filePath, fileName, fileSize, type);
    }

    /// <summary>
    /// Starts one background task per registered client. Each task resets that client's MessageSent
    /// and ReadyForFile flags, registers the file with the file transfer server and sends an
    /// unencrypted FileTransferMessage. The client later reports readiness in a
    /// filetransfermessage, which FileTransferMessageReceived stores. AssignNewFile is called once
    /// per client with the same path.
    /// </summary>
    public void BroadcastFile(string filePath, string fileName, long fileSize, FileTransferType type = FileTransferType.Standard)
    {
      foreach (var key in _externalClients.Keys)
      {
        _ = Task.Run(() =>
        {
          var client = _externalClients[key];

          client.MessageSent = false;
          client.ReadyForFile = false;

          FileTransferMessage m = new()
          {
            FileName = fileName,
            FilePath = filePath,
            FileTransferType = type,
            FileSize = fileSize
          };

          _fileTransferServer.AssignNewFile(Path.Combine(filePath, fileName));
          DirectMessage(client.ClientId, JsonConvert.SerializeObject(m), false);
        });
      }
    }

    /// <summary>
    /// Uses DirectMessage's default, so the text is encrypted for clients that have session
    /// encryption.
    /// </summary>
    public void BroadcastToType(string data, ClientType cType)
    {
      foreach (var key in _externalClients.Keys)
      {
        if (_externalClients[key].Type == cType)
        {
          DirectMessage(key, data);
        }
      }
    }

    /// <summary>
    /// Sends the outcome of authentication to a client and, on failure, disconnects it. A game
    /// session is recorded only when lite mode is off, the client has a record and gameId is
    /// nonzero; AuthConnection's local path passes 0 and so records none.
    /// </summary>
    public void AuthenticationStatusResponse(int clientId, bool status, int gameId, int simId, int accessLevel, bool useIonVideoPlayback)
    {
      _logger.LogTrace("AuthenticationStatusResponse called with the following args: [clientId: {ClientId}, status: {Status}, gameId: {gameId}, simId: {SimId}, accessLevel: {AccessLevel}, useIonVideoPlayback: {UseIonVideoPlayback}]",
        clientId, status, gameId, simId, accessLevel, useIonVideoPlayback);

      try
      {
        if (!_liteMode && _externalClients.ContainsKey(clientId) && gameId != 0)
        {
          _externalClients[clientId].UseIonVideoPlayback = useIonVideoPlayback;
          // Only switches the system flag on; ClientDisconnects recomputes it when clients leave.
          if (!Fsi.UseIon3VideoPlayback)
          {
            Fsi.UseIon3VideoPlayback = useIonVideoPlayback;
          }

          _externalClients[clientId].GameId = gameId;
          _externalClients[clientId].GameSession.GameID = gameId;
          _externalClients[clientId].GameSession.SimID = simId;
          // The session start is stored as a Unix timestamp taken from local time.
          _externalClients[clientId].GameSession.TimeStart = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);

          Fsi.LogGameSession(_externalClients[clientId].GameSession, true);
        }

        var auth = new StandardMessage("authentication-status", $"{status}", $"{accessLevel}");
        var message = JsonConvert.SerializeObject(auth);

        DirectMessage(clientId, message, false);

        if (!status)
        {
          // The disconnect waits one PingInterval, which gives the queue loop (it polls every 10
          // ms) time to write the status message before the connection is removed.
          _ = Task.Run(async () =>
          {
            await Task.Delay(PingInterval);
            _logger.LogInformation("Failed to authenticate the client for the requested game. The license is invalid invalid or inactive");
            _logger.LogError($"Failed to authenticate the client ({clientId}) for the requested game ({gameId})");
            ClientDisconnects(clientId, "SocketServer - AuthenticateStatusResponse()", $"Auth status: {status}");
          });
        }
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while processing the authentication status response for client with Id of {ClientId}. Details: {@Exception}",
          ex.GetType(), clientId, ex);
      }
    }

    /// <summary>
    /// Returns the GameId of a connected Game client, or -1 when there is none. With several such
    /// clients, the one returned depends on dictionary enumeration order, not on connection order.
    /// </summary>
    public int PullGameIdForOnlyGameConnected()
    {
      int gameId = -1;

      foreach (var client in _externalClients.Values)
      {
        if (client.Type == ClientType.Game && client.IsConnected)
        {
          gameId = client.GameId;
          break;
        }
      }

      return gameId;
    }

    #endregion

    #region Event invocation methods

    /// <summary>
    /// The null-conditional invoke does nothing when no handler is subscribed.
    /// </summary>
    public virtual void OnShotCompleteReceived(ShotCompleteReceivedEventArgs e)
    {
      ShotCompleteReceived?.Invoke(this, e);
    }

    public virtual void OnSystemCommandReceived(SystemCommandReceivedEventArgs e)
    {
      SystemCommandReceived?.Invoke(this, e);
    }
    #endregion

    /// <summary>
    /// Maps the verbose flag onto log levels: true logs at Debug, false at Information.
    /// </summary>
    public void FMLog(string msg, bool verbose)
    {
      if (verbose)
      {
        _logger.LogDebug(msg);
      }
      else
      {
        _logger.LogInformation(msg);
      }
    }

    #region Server Task

    /// <summary>
    /// Accept loop. The listener binds every local address with a pending-connection backlog of 5.
    /// Each accepted socket gets keep-alive, the next id and its own token source, and then its
    /// read and ping tasks are started. Any exception, including the one raised when StopServer
    /// stops the listener, ends the loop and reports startup as failed to Fsi.
    /// </summary>
    private async Task StartServerTask(string callingSource, ISocketServer socketServer)
    {
      _logger.LogTrace("StartServerTask called with the following args: [callingSource: {CallingSource}, socketServer: <omitted>]",
        callingSource);

      try
      {
        // Ids start at 1 so that 0 can mean no client, both in the role slots and in
        // DirectMessage.
        int clientCounter = 1;

        _serverSocket = new TcpListener(IPAddress.Any, _commPort);
        _serverSocket.Start(5);

        // Cancel the Async task of waiting for a client to connect 
        // when the operation is cancelled
        _cancellationToken.Register(_serverSocket.Stop);

        try
        {
          // The queue loop is started before any client is accepted, since every reply goes
          // through it.
          _ = Task.Run(() =>
          {
            _runMessageQueueTask = true;
            RunMessageQueue();
          });
        }
        catch (Exception ex)
        {
          _logger.LogError("A(n) {ExceptionType} was caught while starting the task to run the message queue. Details: {@Exception}",
            ex.GetType(), ex);
        }

        FMLog("The socket server has started", verbose: true);
        Fsi.SetServerStartupStatus(ServerStartupTarget.SocketServer, true);

        ServerIsRunning = true;
        _fileTransferServer.StartServer(callingSource, socketServer);

        while (ServerIsRunning && !_cancellationToken.IsCancellationRequested)
        {
          _logger.LogTrace("The server is waiting for new client connections");
          TcpClient client = await _serverSocket.AcceptTcpClientAsync();
          client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

          // Create a new CancellationToken for this client
          var clientCancellationTokenSource = new CancellationTokenSource();
          var clientCancellationToken = clientCancellationTokenSource.Token;

          // Added before the tasks start because HandleClients and SendPing look the id up in
          // _clientList; HandleClients still retries for a short time if the lookup misses.
          _clientList.TryAdd(clientCounter,
            (client, clientCancellationTokenSource));

          // Start a Task to handle the client with its own cancellation token
          var handleClientsTask = Task.Run(() => HandleClients(clientCounter, clientCancellationToken), clientCancellationToken);
          var sendPingTask = Task.Run(() => SendPing(clientCounter, clientCancellationToken), clientCancellationToken);

          // Wait for both tasks to complete
          await Task.WhenAll(handleClientsTask, sendPingTask);

          // HandleClients and SendPing are async void, so the awaited tasks finish when each
          // method reaches its first await, not when the client leaves, and the loop goes back to
          // accepting. The lambdas read clientCounter when they run, and this increment comes only
          // after both have started, so each task gets the current id.
          clientCounter++;
        }
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while starting/running the server. Details: {@Exception}",
          ex.GetType(), ex);

        Fsi.SetServerStartupStatus(ServerStartupTarget.SocketServer, false);
      }
    }

    /// <summary>
    /// Read loop for one connection. Each pass reads everything currently available and decrypts it
    /// according to whether the client is registered. It then joins the text with any unfinished
    /// text from the previous pass, parses back-to-back JSON objects and hands each to
    /// HandleMessage in order. The loop ends when the client closes, the socket reports
    /// disconnected, the token is cancelled or the id stays missing from _clientList; the stream is
    /// then closed and ClientDisconnects runs.
    /// </summary>
    private async void HandleClients(int id, CancellationToken cancellationToken)
    {
      _logger.LogTrace("HandleClients called with the following args: [id: {Id}, cancellationToken: <omitted>]",
        id);

      NetworkStream stream = null;
      _logger.LogDebug("A new client has connected");
      FMLog("A new client has connected", verbose: true);

      int maxRetryCount = 5;
      int retryCount = 0;
      string data = string.Empty;
      // The start of a message whose rest has not been read yet.
      string pendingData = string.Empty;

      try
      {
        while (true)
        {
          if (_clientList.TryGetValue(id, out (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource) value))
          {
            if (value.TcpClient.Connected)
            {
              bool externalClientExists = false;

              if (_externalClients.ContainsKey(id))
              {
                // After authentication the client record's Stream is used; AuthConnection takes it
                // from the same TcpClient.
                stream = _externalClients[id].Stream;
                externalClientExists = true;
              }
              else
              {
                stream = value.TcpClient.GetStream();
              }

              if (stream.CanRead)
              {
                // A new 4096-byte buffer is used each pass. Reads repeat while DataAvailable, so
                // one pass can collect more than 4096 bytes but may still end partway through a
                // message.
                byte[] receiveBuffer = new byte[4096];
                var receivedMessage = new StringBuilder();
                int bytesRead;

                // Continuously read data until we've read all available data
                do
                {
                  bytesRead = await stream.ReadAsync(receiveBuffer, 0, receiveBuffer.Length, cancellationToken);

                  // Convert and append the read data
                  receivedMessage.Append(Encoding.UTF8.GetString(receiveBuffer, 0, bytesRead));
                } while (stream.DataAvailable);

                // A read of nothing means the client closed the connection.
                if (bytesRead == 0)
                {
                  break;
                }

                data = receivedMessage.ToString();
              }

              try
              {
                if (data.Length > 0)
                {
                  _logger.LogTrace("The raw message received from the client with Id of {ClientId} is {Data}", id, data);
                }

                // See if this is a message destined for an existing client or it is a new connection
                if (externalClientExists)
                {
                  // Registered clients with a session key send frames that end in the delimiter.
                  // Each frame is decrypted on its own and the plaintexts are concatenated for the
                  // JSON reader.
                  if (_useEndToEndEncryption && _externalClients[id].MessageEncrypt != null)
                  {
                    // Split the message into its individual parts
                    string[] delimiter = { _messageDelimiter };
                    string[] encryptedMessageParts = data.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    string[] splitMessages = new string[encryptedMessageParts.Length];

                    data = "";

                    for (int i = 0; i < encryptedMessageParts.Length; i++)
                    {
                      // Determine if there was an error during the decryption process
                      // Note: This is kind of a hack as a proper status response code was not implemented during the
                      // "v2" update. The client currently indicates "type": "Error" for client type requests, so that is
                      // used here to determine if we need to bypass the decoding operation and just send the data back
                      // out for proper response to the client -- the game will prompt the user to re-enter the credentials
                      // if this is the case
                      if (encryptedMessageParts[i].ToLower().Contains("type") && (encryptedMessageParts[i].Contains('{')) && (encryptedMessageParts[i].Contains('}')))
                      {
                        splitMessages[i] = encryptedMessageParts[i];
                      }
                      else
                      {
                        splitMessages[i] = _externalClients[id].MessageEncrypt.DecryptMessage(encryptedMessageParts[i]);
                      }

                      data += splitMessages[i];
                    }
                  }
                }
                else
                {
                  // Some messages do not get encrypted by the client like the login and connect messages
                  if (data.Contains(_encryptedAuthMessageTag))
                  {
                    // Tagged text from a connection without a client record is decrypted whole
                    // with the base key; untagged text is parsed as plain JSON.
                    _logger.LogTrace("Incoming message is an authentication message");
                    data = data.Replace(_encryptedAuthMessageTag, "");
                    data = _baseEncrypter.DecryptMessage(data);
                  }
                } 
              }
              catch (Exception ex)
              {
                // After a decryption failure is logged, parsing continues with data as it stood
                // when the failure happened.
                _logger.LogError("A(n) {ExceptionType} was caught while parsing a message from the client with Id of {ClientId}. Details: {@Exception}",
                  ex.GetType(), id, ex);
              }

              // Show the decrypted message if debugging is enabled
              if (MessageDebugging)
              {
                FMLog($"The decrypted message received from the client with Id of {id} is {data}", verbose: true);
              }

              if (data.Length > 0)
              {
                _logger.LogTrace("The decrypted message received from the client with Id of {ClientId} is {DecryptedMessage}", id, data);
              }

              // A message split across reads is parsed once its rest has arrived.
              data = pendingData + data;
              pendingData = string.Empty;
              // SupportMultipleContent lets the reader return several top-level objects from text
              // such as {..}{..}. Each object is kept both as a BaseMessage, for its type, and as
              // compact JSON, for typed deserialisation in HandleMessage.
              var reader = new JsonTextReader(new StringReader(data))
              {
                SupportMultipleContent = true
              };

              var parsedMessages = new List<(BaseMessage, string)>();

              try
              {
                while (await reader.ReadAsync(cancellationToken))
                {
                  var jToken = JToken.Load(reader);
                  var baseMessage = jToken.ToObject<BaseMessage>();

                  parsedMessages.Add((baseMessage, jToken.ToString(Formatting.None)));
                }
              }
              catch (JsonReaderException ex) when (ex.LineNumber == data.Split('\n').Length && ex.LinePosition == data.Split('\n').Last().Length)
              {
                // The text ends inside a message: keep it for the next read.
                pendingData = data;
                // The filter matches only an error at the very end of the text, meaning the last
                // object is cut off. All of the text is kept, including complete objects before
                // it, so none of them is handled yet: with '{"Type":"ping"}{"Type":"po' the ping
                // waits until 'ng"}' arrives, and then both are parsed together. Any other JSON
                // error reaches the outer catch and ends the connection.
                continue;
              }

              // Messages are handled only after the whole text has parsed, in the order they
              // arrived.
              foreach (var (baseMessage, rawMessage) in parsedMessages)
              {
                HandleMessage(id, baseMessage, rawMessage);
              }
            }
            else
            {
              _logger.LogDebug("The client with Id of {ClientId} is no longer connected", id);
              FMLog($"The client with Id of {id} is no longer connected", verbose: true);
              break;
            }
          }
          else
          {
            // Check if operation has been cancelled (normal operation when a client disconnects)
            if (cancellationToken.IsCancellationRequested)
            {
              _logger.LogDebug("The client with Id of {ClientId} is disconnecting", id);
              break;
            }
            else
            {
              // NOTE - This should never happen
              // Consider this a unique case when detected and investigate
              _logger.LogWarning("The client with Id of {ClientId} was not found in the client list", id);
            }

            // Up to six attempts with delays of 0, 100, 200, 300, 400 and 500 ms, about 1.5 s in
            // all, before giving up; retryCount is never reset.
            if (retryCount <= maxRetryCount)
            {
              // Adding a delay here to give the system time to get the connection added to the list
              // this can prevent a timeout against it (issue with connections to early bird)
              _logger.LogDebug("Retrying (#{RetryCount}) to handle the connection for the client with Id of {ClientId}", retryCount, id);
              await Task.Delay(100 * retryCount, cancellationToken);
              retryCount++;
            }
            else
            {
              _logger.LogDebug("The Maximum retry count of {maxRetryCount} has been reached for the client with Id of {ClientId}", maxRetryCount, id);
              break;
            }
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while handling the connection for the client with Id of {ClientId}. Details: {@Exception}",
                  ex.GetType(), id, ex);
      }

      _logger.LogDebug("The connection for the client with Id of {ClientId} has ended", id);
      FMLog($"The connection for the client with Id of {id} has ended", verbose: true);

      // Reached on every exit from the loop, including through the outer catch, so
      // ClientDisconnects always follows the end of a read loop.
      if (stream != null)
      {
        _logger.LogDebug("Closing the stream for the client with Id of {ClientId}", id);
        FMLog($"Closing the stream for the client with Id of {id}", verbose: true);
        stream.Close();
      }

      ClientDisconnects(id, "HandleClients");
    }

    /// <summary>
    /// Routes one parsed message by its lower-cased type. Most branches send an ack or error
    /// response naming that type. command, shotcompletemessage, fsos and fsupdater also require the
    /// id to be in _authenticatedClients. A null BaseMessage gives a null type, which falls to the
    /// default error branch. Exceptions, including failed deserialisation, are logged with line
    /// breaks stripped from the raw text.
    /// </summary>
    private void HandleMessage(int id, BaseMessage baseMessage, string rawMessage)
    {
      _logger.LogTrace("HandleMessage called with the following args: [id: {Id}, baseMessage: {@BaseMessage}, rawMessage: {RawMessage}]",
      id, baseMessage, rawMessage);

      try
      {
        if (MessageDebugging)
        {
          FMLog($"A message of {rawMessage} was received from the client with Id of {id}", verbose: true);
        }

        _logger.LogTrace("A message of {ClientMessage} was received from the client with Id of {ClientId}", rawMessage, id);

        if (id == _trackingConnectedClient)
        {
          // Every message from the tracking client is passed to Fsi as raw text, before the type
          // dispatch below and whatever its type.
          Fsi.FunnelLaunchMonitorMessage(rawMessage);
        }

        string type = baseMessage?.Type.ToLower();

        switch (type)
        {
          case "authenticationmessage":
            if (!_authenticatedClients.ContainsKey(id))
            {
              // DirectMessage queues this ack only if the id already has a client record.
              SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
              var data = JsonConvert.DeserializeObject<AuthenticationMessage>(rawMessage);
              AuthConnection(data, id);
            }
            else
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Error);
              FMLog($"A duplicate authentication request received for the client with Id of {id}", verbose: true);
            }

            break;

          case "authrequest":
            // authrequest and hardwaremessage are always answered with an error and not processed
            // any further.
            SendMessageAck(id, type, AcknowledgeMessageType.Error);
            break;

          case "authtoken":
            // An unauthenticated token request gets an error response; an authenticated one is
            // only logged.
            if (!_authenticatedClients.ContainsKey(id))
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Error);
            }
            else
            {
              FMLog($"A duplicate authentication token request was received for the client with Id of {id}", verbose: true);
            }

            break;

          case "disconnect":
            SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
            ClientDisconnects(id, "ClientMessage");
            break;

          case "disconnectfileserver":
            SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
            // Only logged; nothing about the client's connection is changed here.
            var (validIpAddress, ipAddressString) = GetClientIpAddress(id);
            if (validIpAddress)
            {
              FMLog($"A 'disconnectfileserver' request was received from the client with Id of {id} and Ip of {ipAddressString}", verbose: true);
            }
            else
            {
              _logger.LogWarning("A 'disconnectfileserver' request was received from the client with Id of {ClientId}",
                id);
            }

            break;

          case "imnodeassignment":
          // Both assignment types register the sender as a node in the same way.
          case "fscorenodeassignment":
            SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
            var tortaNexNodeAssignment = JsonConvert.DeserializeObject<TortaNexNodeAssignment>(rawMessage);
            RegisterNodeType(tortaNexNodeAssignment, id);
            break;

          case "command":
            if (_authenticatedClients.ContainsKey(id))
            {
              var commandMessage = JsonConvert.DeserializeObject<StandardMessage>(rawMessage);
              OnSystemCommandReceived(new SystemCommandReceivedEventArgs(id, commandMessage.Message, commandMessage.Command));
            }
            else
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Error);
              _logger.LogWarning("A 'command' message was received from the unauthenticated client with Id of {ClientId}", id);
            }

            break;

          case "ping":
            _logger.LogTrace("A 'ping' message was received from the client with Id of {ClientId}", id);
            break;

          case "pong":
            _logger.LogTrace("A 'pong' message was received from the client with Id of {ClientId}", id);
            break;

          case "shotcompletemessage":
            if (_authenticatedClients.ContainsKey(id))
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
              var sc = JsonConvert.DeserializeObject<ShotCompleteMessage>(rawMessage);
              OnShotCompleteReceived(new ShotCompleteReceivedEventArgs(sc, id));
            }
            else
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Error);
              _logger.LogWarning("A 'shotcompletemessage' message was received from the unauthenticated client with Id of {ClientId}", id);
            }

            break;

          case "clienttype":
            // Acked before the type is applied; InterpretClientType ignores clients without a
            // record.
            SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
            InterpretClientType(rawMessage, id);
            break;

          case "filetransfermessage":
            SendMessageAck(id, type, AcknowledgeMessageType.Acknowledged);
            var tfm = JsonConvert.DeserializeObject<FileTransferMessage>(rawMessage);
            FileTransferMessageReceived(id, tfm);

            break;

          case "hardwaremessage":
            SendMessageAck(id, type, AcknowledgeMessageType.Error);
            break;

          case "fsos":
            _logger.LogDebug("A 'fsos' message was received from the client with Id of {ClientId}", id);
            if (_authenticatedClients.ContainsKey(id))
            {
              // The forwarding method acks the sender itself, so no ack is sent here.
              ForwardMessageToFSOS(rawMessage, id);
            }
            else
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Error);
              _logger.LogWarning("A 'fsos' message was received from the unauthenticated client with Id of {ClientId}", id);
            }

            break;

          case "fsupdater":
            _logger.LogDebug("A 'fsupdater' message was received from the client with Id of {ClientId}", id);
            if (_authenticatedClients.ContainsKey(id))
            {
              ForwardMessageToFSU(rawMessage, id);
            }
            else
            {
              SendMessageAck(id, type, AcknowledgeMessageType.Error);
              _logger.LogWarning("A 'fsupdater' message was received from the unauthenticated client with Id of {ClientId}", id);
            }

            break;

          default:
            SendMessageAck(id, type, AcknowledgeMessageType.Error);
            FMLog($"A general message was received with a type of {type} from the client with Id of {id}", verbose: true);
            break;
        }
      }
      catch (Exception ex)
      {
        var rawMessageNoCR = System.Text.RegularExpressions.Regex.Replace(rawMessage, @"(\r\n?|\r?\n)+", string.Empty);

        _logger.LogError("A(n) {ExceptionType} was caught while parsing a message from client with Id of {ClientId} and a message of {ClientMessage}. Details: {@Exception}",
          ex.GetType(), id, rawMessageNoCR, ex);
      }
    }

    /// <summary>
    /// Sends an unencrypted ping every PingInterval until the client's token is cancelled. A
    /// missing or disconnected client only causes a debug log, so the loop ends only through the
    /// token that ClientDisconnects cancels. Cancellation comes out of Task.Delay as a
    /// TaskCanceledException and is logged as a warning.
    /// </summary>
    private async void SendPing(int clientId, CancellationToken cancellationToken)
    {
      try
      {
        while (true)
        {
          if (cancellationToken.IsCancellationRequested)
          {
            _logger.LogDebug("The server is shutting down while sending a 'ping' message to the client with Id of {ClientId}", clientId);
            break;
          }
          else
          {
            if (_clientList.TryGetValue(clientId, out (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource) value))
            {
              if (value.TcpClient.Connected)
              {
                var message = new StandardMessage("ping", "ping");
                var data = JsonConvert.SerializeObject(message);

                // DirectMessage returns false for connections with no client record yet, so this
                // warning repeats every second until the client authenticates.
                if (!DirectMessage(clientId, data, encrypt: false))
                {
                  FMLog($"An error occurred while sending a 'ping' message to the client with Id of {clientId}", verbose: true);
                  _logger.LogWarning("An error occurred while sending a 'ping' message to the client with Id of {ClientId}", clientId);
                }
              }
              else
              {
                _logger.LogDebug("A 'ping' message cannot be sent to the client with Id of {ClientId} because the client is not connected",
                  clientId);
              }
            }
            else
            {
              _logger.LogDebug("A 'ping' message cannot be sent to the client with Id of {ClientId} because the client was not found", clientId);
            }

            if (!_externalClients.TryGetValue(clientId, out IClient client))
            {
              _logger.LogDebug("A 'ping' message cannot be sent to the (external) client with Id of {ClientId} because the client was not found", clientId);
            }
          }

          await Task.Delay(PingInterval, cancellationToken);
        }
      }
      catch (TaskCanceledException ex)
      {
        _logger.LogWarning("A(n) {ExceptionType} was caught while sending 'ping' messages to client with ID of {ClientId}. Details: {@Exception}",
          ex.GetType(), clientId, ex);
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while sending a 'ping' messages to client with Id of {ClientId}. Details: {@Exception}",
          ex.GetType(), clientId, ex);
      }
    }

    /// <summary>
    /// When the id is unknown, the string holds an explanatory message instead of an address, so
    /// callers must check validIpAddress first.
    /// </summary>
    private (bool validIpAddress, string ipAddressString) GetClientIpAddress(int clientId)
    {
      bool validIpAddress = false;
      string ipAddressString;

      if (_clientList.TryGetValue(clientId, out (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource) value))
      {
        IPEndPoint clientEndPoint = (IPEndPoint)value.TcpClient.Client.RemoteEndPoint;
        ipAddressString = clientEndPoint.Address.ToString();
        validIpAddress = true;
      }
      else
      {
        ipAddressString = $"The client with Id of {clientId} was not found";
      }

      return (validIpAddress, ipAddressString);
    }

    #endregion

    #region Miscellaneous Socket Methods

    /// <summary>
    /// Builds a 'response' message holding the ack string and the type being answered; ack kinds
    /// without a mapping become NONE. It is sent unencrypted and, like every DirectMessage, only to
    /// clients that have a record.
    /// </summary>
    public void SendMessageAck(int clientID, string type, AcknowledgeMessageType ackType)
    {
      string ackTypeString = ackType switch
      {
        AcknowledgeMessageType.Acknowledged => "ack",
        AcknowledgeMessageType.Error => "error",
        AcknowledgeMessageType.CriticalError => "criticalerror",
        _ => "NONE"
      };

      var m = new StandardMessage("response", ackTypeString, type);
      var data = JsonConvert.SerializeObject(m);

      DirectMessage(clientID, data, encrypt: false);
    }

    /// <summary>
    /// Registers a connection that sent an authenticationmessage. After the secret key check and
    /// the Client version check, it marks the id as authenticated and works out the role from the
    /// key. It may then create a session key, stores the client record and replies with
    /// authresponse. Role clients, and every client in lite mode, get their status at once; the
    /// others are validated through the admin dashboard client in the background.
    /// </summary>
    private void AuthConnection(AuthenticationMessage authenticationMessage, int clientId)
    {
      _logger.LogTrace("AuthConnection called with the following args: [authenticationMessage: <omitted>, clientId: {ClientId}]",
        clientId);

      try
      {
        // Cloud validation is skipped in lite mode, whatever ParseClientType returns.
        bool isCloudSocketForward = !_liteMode;

        FMLog($"Authenticating the connection for the client with Id of {clientId}", verbose: true);

        // See if the connection secret key matches the expected value for the given client
        // (Launch Monitor, Health Monitor, Web App, etc)
        if (Compile.AuthenticateSecretKey(authenticationMessage.SecretKey, authenticationMessage.SecretKey.Length > 32))
        {
          _logger.LogTrace("The client provided secret for client with Id of {ClientId} is valid", clientId);
          FMLog($"The authentication secret is valid for the client with Id of {clientId}", verbose: true);
          FMLog($"The version of the client with Id of {clientId} being authenticated is {authenticationMessage.ConnectionVersion}", verbose: true);

          if (_clientList.TryGetValue(clientId, out (TcpClient TcpClient, CancellationTokenSource CancellationTokenSource) value))
          {
            _logger.LogTrace("The client with Id of {ClientId} was found in the client list while authenticating", clientId);
            var cc = new Client(value.TcpClient, clientId, authenticationMessage.ClientType)
            {
              IpAddress = ((IPEndPoint)value.TcpClient.Client.RemoteEndPoint).Address.ToString(),
              Stream = value.TcpClient.GetStream(),
              ConnectionVersion = authenticationMessage.ConnectionVersion
            };

            // When the version is below the minimum, nothing is registered and only a log line is
            // written.
            if (cc.AllowConnection())
            {
              _logger.LogTrace("The version of the client with Id of {ClientId} is allowed", clientId);
              FMLog($"The version of the client with Id of {clientId} is allowed", verbose: true);
              _authenticatedClients.TryAdd(clientId, value.TcpClient);
              bool useCloudAuth = ParseClientType(cc, authenticationMessage.SecretKey, clientId);

              if (isCloudSocketForward)
              {
                isCloudSocketForward = useCloudAuth;
              }

              if (_useEndToEndEncryption && cc.AllowEncryption())
              {
                // At this point, the client has been authenticated
                // Now to increase security, generate a new "session key"
                // for use on this client -- only the client and server 
                // will have this key
                cc.SessionKey = Compile.GenRandString(12);
                // The generated 12-character string keys this client's MessageEncrypt, which
                // DirectMessage and HandleClients use from now on.
                cc.MessageEncrypt = new MessageEncrypt(cc.SessionKey);
                cc.UseEncryption = true;

                _logger.LogTrace("A session key has been generated for the client with Id of {ClientId}", clientId);
                FMLog($"A session key has been generated for the client with Id of {clientId}", verbose: true);
              }
              else
              {
                cc.UseEncryption = false;
              }

              // The record must be stored before the reply below, because DirectMessage only
              // queues text for ids found in _externalClients.
              _externalClients.TryAdd(clientId, cc);

              Fsi.SetupNewClient(cc, false);

              // Create an authentication response message
              var responseKey = "authenticationresponse";
              // The reply carries the session key when one was made, and the fixed text
              // authenticationresponse otherwise. It goes out unencrypted because the client only
              // learns the key from this message.
              if (cc.SessionKey.Length > 0)
              {
                responseKey = cc.SessionKey;
              }

              var msgString = JsonConvert.SerializeObject(
                new StandardMessage("authresponse", "true", responseKey));

              // Send the client a the 'authentication response' success message
              DirectMessage(clientId, msgString, encrypt: false);

              if (cc.Type == ClientType.Game)
              {
                FMLog($"Authentication successful for client with Id of {clientId}", verbose: true);
                _externalClients[clientId].GameType = authenticationMessage.GameType;
                // Golf and non-golf games initialise the system with different first arguments;
                // golf also sets IsGolfGameConnected.
                if (authenticationMessage.GameType != GameType.Golf)
                {
                  _ = Fsi.InitializeSystem(true, false, false, 0, string.Empty, authenticationMessage.GameType);
                }
                else
                {
                  Fsi.IsGolfGameConnected = true;
                  _ = Fsi.InitializeSystem(false, false, false, 0, string.Empty, GameType.Golf);
                }

                Fsi.SendBoothDataMessage(clientId);
              }
              else
              {
                _externalClients[clientId].PingSleepTimer = 3000;
              }

              // Clients not validated in the cloud get a success status at once, with gameId 0 and
              // access level 1. FSOS, FSUpdater and BMSimSide clients are then also told they have
              // enhanced access.
              if (!isCloudSocketForward)
              {
                AuthenticationStatusResponse(clientId, true, 0, 0, 1, false);
                TriggerEnhancedAccessGranted(_externalClients[clientId]);
              }
              else
              {
                _logger.LogTrace("Authenticating client with Id of {ClientId} in the cloud", clientId);
                // The validation runs in the background with Fsi and this server passed in, so
                // authentication returns without waiting for it.
                _ = Task.Run(() =>
                {
                  _adminDashboardClient.ValidateGameForThisSim(Fsi,
                    this,
                    authenticationMessage.SecretKey,
                    Fsi.TortaNexSettings.SimID,
                    clientId,
                    authenticationMessage.GameVersion,
                    authenticationMessage.ConnectionVersion);
                });
              }
            }
            else
            {
              FMLog($"The version of the client with Id of {clientId} does not meet the minimum allowed version of {cc.MinConnectionAllowedVersion}", verbose: true);
            }
          }
          else
          {
            _logger.LogWarning("The client with Id of {ClientId} was not found in the client list while attempting to authenticate the connection", clientId);
            // Blocks the reading task for 100 ms and returns; the client stays unauthenticated.
            Task.Delay(100).Wait();
          }
        }
        else
        {
          _logger.LogError("The secret key provided could not be validate for client with Id of {ClientId}", clientId);
          ClientDisconnects(clientId, "AuthConnection 'sending false'.");
          DirectMessage(clientId, JsonConvert.SerializeObject(new StandardMessage("authresponse", "false", "")), encrypt: false);
        }
      }
      catch (Exception ex)
      {
        _logger.LogError("A(n) {ExceptionType} was caught while authenticating client with Id of {ClientId}. Details: {@Exception}",
          ex.GetType(), clientId, ex);
      }
    }

    /// <summary>
    /// Sets the client type from the secret key and records role clients in their slot. It returns
    /// false for LaunchMonitor, FSUpdater, HealthMonitor and FSOS so they skip cloud validation;
    /// every other type returns true.
    /// </summary>
    private bool ParseClientType(IClient cc, string key, int clientID)
    {
      bool useCloudAuth = true;

      cc.Type = CheckForClientType(key);
      switch (cc.Type)
      {
        case ClientType.LaunchMonitor:
          _trackingConnectedClient = clientID;
          useCloudAuth = false;

          Fsi.AssignLaunchMonitorClient(cc);
          break;

        case ClientType.FSUpdater:
          _fsUpdaterClient = clientID;
          useCloudAuth = false;
          break;

        case ClientType.HealthMonitor:
          _healthMonitorClient = clientID;
          useCloudAuth = false;
          break;

        case ClientType.FSOS:
          _fsosClient = clientID;
          useCloudAuth = false;
          break;
      }

      return useCloudAuth;
    }

    /// <summary>
    /// Sends enhancedAccess to FSOS, FSUpdater and BMSimSide clients from a background task after a
    /// 100 ms wait; other types get nothing. The message uses DirectMessage's default, so it is
    /// encrypted when the client has a session key.
    /// </summary>
    private void TriggerEnhancedAccessGranted(IClient cc)
    {
      if (cc.Type is ClientType.FSOS or ClientType.FSUpdater or ClientType.BMSimSide)
      {
        _logger.LogDebug("providing enhanced access for {ClientType} connected client", cc.Type);

        // No need to really wait here, so start a task to handle the rest of this logic in the background
        // This allows the authentication response to work fluidly for returning information
        _ = Task.Run(() =>
        {
          // Adding a delay here to allow the underlying client handler to have time to create a stream
          Task.Delay(100).Wait();

          var message = new StandardMessage
          {
            Type = "enhancedAccess",
            Message = "true"
          };

          _ = DirectMessage(cc.ClientId, JsonConvert.SerializeObject(message));
        });
      }
    }

    /// <summary>
    /// The purpose of this method is to crack the ID value of the various 'pseudo' clients that check in with the
    /// server to do special things (updates, monitoring, etc)
    /// </summary>
    /// <param name="key">Incoming secret key from the client</param>
    /// <returns>A client type</returns>
    private static ClientType CheckForClientType(string key)
    {
      // Any key that matches none of the cases below makes the client a Game.
      ClientType cType = ClientType.Game;

      // Map the authentication tag to the unique client types
      switch (key)
      {
        case "<GCS_SIM_GLUE_CLIENT_KEY>":
          cType = ClientType.GCSSimGlue;
          break;

        case "<BM_SIM_SIDE_CLIENT_KEY>":
          cType = ClientType.BMSimSide;
          break;

        case "<UPDATER_CLIENT_KEY>":
          cType = ClientType.FSUpdater;
          break;

        case "<HEALTH_MONITOR_CLIENT_KEY>":
          cType = ClientType.HealthMonitor;
          break;

        case "<OS_CLIENT_KEY>":
          cType = ClientType.FSOS;
          break;
      }

      return cType;
    }

    /// <summary>
    /// Stores whether a registered client says it is ready for the file announced by BroadcastFile;
    /// unknown ids are ignored.
    /// </summary>
    private void FileTransferMessageReceived(int clientId, FileTransferMessage m)
    {
      if (_externalClients.ContainsKey(clientId))
      {
        _externalClients[clientId].ReadyForFile = m.ReadyForTransfer;
      }
    }

    /// <summary>
    /// Passes an fsos message unchanged from one client to the FSOS role client and acks the
    /// sender, using the message's Command as the answered type. With no FSOS client, the sender
    /// gets an error ack plus a command-failed notice whose Message puts a prefix before the
    /// original text. For a Message of 'restart', the notice reads 'fsos-disconnected,restart'.
    /// </summary>
    private void ForwardMessageToFSOS(string data, int sourceClient)
    {
      var m = JsonConvert.DeserializeObject<StandardMessage>(data);

      // Forward the message to the FSOS client
      if (_fsosClient != 0)
      {
        _logger.LogDebug("Forwarding 'fsos' message to the connected FSOS client with Id of {ClientId}", _fsosClient);
        SendMessageAck(sourceClient, m.Command, AcknowledgeMessageType.Acknowledged);
        DirectMessage(_fsosClient, data);
      }
      else
      {
        _logger.LogWarning("A 'fsos' message was received but there are no FSOS clients currently connected");

        // Send the message back with a failure
        SendMessageAck(sourceClient, m.Command, AcknowledgeMessageType.Error);

        // Also send this message directly back to the sending client with the error being there
        // was no fsos connection
        var failedResponse = new StandardMessage()
        {
          Type = "fsupdater",
          Command = "command-failed",
          Message = $"fsos-disconnected,{m.Message}"
        };

        DirectMessage(sourceClient, JsonConvert.SerializeObject(failedResponse));
      }
    }

    /// <summary>
    /// Follows the same pattern as ForwardMessageToFSOS for the FSUpdater role; its failure notice
    /// has type fsos, command acknowledgecommand and the prefix fsu-disconnected.
    /// </summary>
    private void ForwardMessageToFSU(string data, int sourceClient)
    {
      var m = JsonConvert.DeserializeObject<StandardMessage>(data);

      // Forward the message to the FSU client
      if (_fsUpdaterClient != 0)
      {
        _logger.LogDebug("Forwarding a 'fsupdater' message to the connected ALRATO Updater client with Id of {ClientId}", _fsUpdaterClient);
        _logger.LogTrace("The 'fsupdater' message being forwarded to the ALRATO Updater client is: {@Message}", m);

        SendMessageAck(sourceClient, m.Command, AcknowledgeMessageType.Acknowledged);
        DirectMessage(_fsUpdaterClient, data);
      }
      else
      {
        _logger.LogWarning("A 'fsupdater' message was received but there are no ALRATO Updater clients currently connected");

        // Send the message back with a failure
        SendMessageAck(sourceClient, m.Command, AcknowledgeMessageType.Error);

        // Also send this message directly back to the sending client with the error being there
        // was no fsupdater connection
        var failedResponse = new StandardMessage()
        {
          Type = "fsos",
          Command = "acknowledgecommand",
          Message = $"fsu-disconnected,{m.Message}"
        };

        DirectMessage(sourceClient, JsonConvert.SerializeObject(failedResponse));
      }
    }

    /// <summary>
    /// Lets a registered client restate its type through the Command field, compared
    /// case-insensitively: GAME and SWINGTRACKER map to their types, and any other text sets None.
    /// </summary>
    private void InterpretClientType(string msg, int clientId)
    {
      if (_externalClients.ContainsKey(clientId))
      {
        var m = JsonConvert.DeserializeObject<StandardMessage>(msg);
        var command = m.Command;

        var actualClientType = command.ToUpper() switch
        {
          "GAME" => ClientType.Game,
          "SWINGTRACKER" => ClientType.SwingTracker,
          _ => ClientType.None
        };

        // Attempt to find out what type of client the client is
        _externalClients[clientId].Type = actualClientType;
      }
    }

    /// <summary>
    /// Marks a registered client as a node, stores its Node value, counts it and updates Fsi's node
    /// flag; messages from unregistered ids are ignored.
    /// </summary>
    private void RegisterNodeType(TortaNexNodeAssignment m, int clientID)
    {
      if (_externalClients.ContainsKey(clientID))
      {
        _externalClients[clientID].Node = m.Node;
        _externalClients[clientID].Type = ClientType.TortaNexNode;
        _nodeCount++;

        FlagNodeConnected();
      }
    }

    /// <summary>
    /// Reports true to Fsi while at least one node is counted.
    /// </summary>
    private void FlagNodeConnected()
    {
      Fsi.SetNodeConnected(_nodeCount > 0);
    }

    #endregion

    #region Server Outgoing Message Methods

    /// <summary>
    /// Gives the message the next sequence number, and takes a new number whenever TryAdd finds
    /// that key already in use.
    /// </summary>
    private async Task AddMessageToQueue(QueueMessage qm)
    {
      await Task.Run(() =>
      {
        int localId;
        var localQueue = _messageQueue;

        do
        {
          // Get the current queue
          localQueue = _messageQueue;

          // Generate a new ID for the message
          localId = ++_messageId;
        } while (!localQueue.TryAdd(localId, qm));
      });
    }

    /// <summary>
    /// Drains _messageQueue until _runMessageQueueTask is cleared. A message is sent only if its
    /// ClientId is nonzero and still in _clientList, and it is removed either way, so messages for
    /// departed clients are dropped. Each sent message is followed by a 10 ms wait and each pass by
    /// another 10 ms, which limits sending to about 100 messages per second across all clients.
    /// </summary>
    private void RunMessageQueue()
    {
      while (_runMessageQueueTask)
      {
        try
        {
          if (_messageQueue != null)
          {
            // Keys returns a copy, so messages added during this pass wait for the next pass.
            var keys = _messageQueue.Keys;

            for(int i = 0; i < keys.Count; i++) 
            {
              // Loop processing each message that is enqueued to be sent out
              var key = keys.ElementAt(i);
              _messageQueue.TryGetValue(key, out var qm);

              if (qm.ClientId != 0)
              {
                if (_clientList.ContainsKey(qm.ClientId))
                {
                  // Send the message
                  _ = Task.Run(() => SendMessageAsync(qm));
                  // Each send runs as its own task; this 10 ms wait comes after starting it and
                  // before the next message.
                  Task.Delay(10).Wait();
                }
              }

              // Attempt to remove the message from the queue
              // Spin at 5ms until it lets us remove it from queue - this is important otherwise
              // we are sending out messages in a random order
              while (!_messageQueue.TryRemove(key, out qm))
              {
                Task.Delay(5).Wait();
              }
            }
          }

          Task.Delay(10).Wait();
        }
        catch (Exception ex)
        {
          _logger.LogError("A(n) {ExceptionType} was caught while running the message queue that sends messages. Details: {@Exception}",
            ex.GetType(), ex);
        }
      }
    }

    /// <summary>
    /// Writes the message as UTF-8 bytes to the client's stream and flushes; ids without a client
    /// record are skipped.
    /// </summary>
    private async Task SendMessageAsync(QueueMessage qm)
    {
      if (_externalClients.ContainsKey(qm.ClientId))
      {
        var byteMessage = Encoding.UTF8.GetBytes(qm.Message);

        await _externalClients[qm.ClientId].Stream.WriteAsync(byteMessage, 0, byteMessage.Length);
        await _externalClients[qm.ClientId].Stream.FlushAsync();
      }
    }

    #endregion
  }
}
