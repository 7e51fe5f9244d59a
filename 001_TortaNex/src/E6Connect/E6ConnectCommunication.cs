/*
 * Keeps one TCP connection to the game. StartConnection opens it, starts a background thread that
 * reads from it, and sends the booth data and the putting setting before it reports success
 * through the stored delegate. Outgoing messages go through Send, which serializes writes with a
 * lock and drops them while Connected is false. The reader splits the incoming bytes at each zero
 * byte and raises ShotCompleteReceived for shot-complete messages. Connected is cleared by a
 * disconnect, a failed write or the end of the read loop. StartConnection reads Fsi and
 * IonPuttingEnabled, so both must be set first.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TortaNex.Handlers;
using TortaNex.Messaging.Models;
using TortaNex.Server;

namespace TortaNex.E6Connect
{
    /// <summary>
    /// The TCP connection to the E6 Connect game, at E6Connect:Address and E6Connect:Port in
    /// appsettings.json. Messages both ways are UTF-8 JSON, each closed by a zero byte
    /// (MessageEncoder). On connecting it sends the booth data and the putting setting; a
    /// shot-complete from the game is raised as ShotCompleteReceived.
    /// </summary>
    internal class E6ConnectCommunication
    {
        public delegate void ConnectionResultDelegate(bool success, string message);

        private readonly ILogger _logger;
        private readonly string _address;
        private readonly int _port;
        /// <summary>
        /// Keeps messages from different threads from interleaving on the stream.
        /// </summary>
        private readonly object _sendLock = new object();
        private TcpClient _client;
        /// <summary>
        /// Told the outcome of each StartConnection; when it is null, no one is told.
        /// </summary>
        private ConnectionResultDelegate _connectionResult;

        public event EventHandler<ShotCompleteReceivedEventArgs> ShotCompleteReceived;

        public bool Connected { get; private set; }

        public bool IonPuttingEnabled { get; set; }

        public IFullSystemInterface Fsi { get; set; }

        public E6ConnectCommunication(ILogger<E6ConnectCommunication> logger, IConfiguration configuration)
        {
            _logger = logger;
            _address = configuration.GetValue<string>("E6Connect:Address");
            _port = configuration.GetValue<int>("E6Connect:Port");
        }

        public void SetConnectedDelegate(ConnectionResultDelegate connectionResult)
        {
            _connectionResult = connectionResult;
        }

        public void StartConnection()
        {
            try
            {
                // This constructor connects synchronously, so the call blocks until the connection
                // is made or fails.
                _client = new TcpClient(_address, _port);
                Connected = true;
                // The thread gets this local copy, so a later StartConnection that replaces
                // _client does not change the socket this thread reads.
                var client = _client;
                new Thread(() => Receive(client)) { IsBackground = true, Name = "E6Connect" }.Start();
                _logger.LogInformation("Connected to E6 Connect at {Address}:{Port}", _address, _port);
                // Connected is set before these sends because Send drops everything while it is
                // false.
                UpdateBoothData();
                SendConfigDataMessage(IonPuttingEnabled);
                _connectionResult?.Invoke(true, "Connected");
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while connecting to E6 Connect. Details: {@Exception}", ex.GetType(), ex);
                // The delegate gets false and the exception's message. An exception thrown after
                // the socket opened, such as one building the booth data, also reports false here.
                _connectionResult?.Invoke(false, ex.Message);
            }
        }

        public void DisconnectConnection()
        {
            Connected = false;
            // Closing the client makes the reader thread's blocking Read fail or return, which
            // ends that thread.
            _client?.Close();
        }

        public void UpdateBoothData()
        {
            Send(JsonConvert.SerializeObject(new SimBoothDataMessage(Fsi.TrackingConfiguration, Fsi.TortaNexSettings)));
        }

        public void SendConfigDataMessage(bool ionPuttingEnabled)
        {
            Send(JsonConvert.SerializeObject(new { Type = "SetConfigData", IonPuttingEnabled = ionPuttingEnabled }));
        }

        /// <summary>
        /// The tracks' shot sets the ball data and launches the shot; a camera update sets the
        /// measured ball and club data. Ball status and booth data go as they are.
        /// </summary>
        public void SendFormattedMessage(ManagedGames.E6CCommand command, string json, bool goodCamData)
        {
            switch (command)
            {
                case ManagedGames.E6CCommand.SendShotMessage:
                    // A shot becomes two messages in this order: the ball data first, then the
                    // command that launches it.
                    Send(JsonConvert.SerializeObject(ToBallData(JsonConvert.DeserializeObject<ShotMessage>(json))));
                    Send(JsonConvert.SerializeObject(new SendShotMessage()));
                    break;
                case ManagedGames.E6CCommand.SendUpdateShotMessage:
                    var update = JsonConvert.DeserializeObject<ShotMessage>(json);
                    Send(JsonConvert.SerializeObject(ToBallData(update)));
                    // Club data is sent only when the camera measured it; otherwise only the ball
                    // data is updated.
                    if (goodCamData)
                    {
                        Send(JsonConvert.SerializeObject(new { Type = "SetClubData", ClubData = new ClubDataClass { ClubAngleFace = update.ClubAngleFace, ClubAnglePath = update.ClubAnglePath, ClubHeadSpeed = update.ClubHeadSpeed } }));
                    }
                    break;
                case ManagedGames.E6CCommand.SetClubTypeMessage:
                    // The json argument is sent unparsed, as the Club value.
                    Send(JsonConvert.SerializeObject(new { Type = "SetClubType", Club = json }));
                    break;
                default:
                    // Any other command forwards json unchanged, so it must already be a complete
                    // message.
                    Send(json);
                    break;
            }
        }

        private static BallDataMessage ToBallData(ShotMessage shot)
        {
            var message = new BallDataMessage();
            message.BallData.LaunchAngle = shot.LaunchAngle;
            // The shot's BallDirection and SpinRate go out under the names LaunchDirection and
            // TotalSpin.
            message.BallData.LaunchDirection = shot.BallDirection;
            message.BallData.BallSpeed = shot.BallSpeed;
            message.BallData.BackSpin = shot.BackSpin;
            message.BallData.SideSpin = shot.SideSpin;
            message.BallData.SpinAxis = shot.SpinAxis;
            message.BallData.TotalSpin = shot.SpinRate;
            return message;
        }

        private void Send(string message)
        {
            if (!Connected)
            {
                return;
            }

            try
            {
                using var encoder = new MessageEncoder(message.Length + 16);
                encoder.Write(message);
                lock (_sendLock)
                {
                    // Writes only the first BaseStream.Length bytes, since the encoder's buffer
                    // can be larger than what was written.
                    _client.GetStream().Write(encoder.GetBuffer(), 0, (int)encoder.BaseStream.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while sending a message to E6 Connect. Details: {@Exception}", ex.GetType(), ex);
                // After a failed write, every later Send is dropped until StartConnection runs
                // again.
                Connected = false;
            }
        }

        private void Receive(TcpClient client)
        {
            // Bytes collect here across reads, so a message split over several reads is rebuilt
            // before it is decoded.
            var message = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        // For example, a read of {"A":1}\0{"B" hands on {"A":1} and keeps {"B" for
                        // the next read.
                        if (buffer[i] != 0)
                        {
                            message.Add(buffer[i]);
                            continue;
                        }

                        // Decoding the whole byte list at once keeps multi-byte UTF-8 characters
                        // intact, even when a read cut through one.
                        Handle(Encoding.UTF8.GetString(message.ToArray()));
                        message.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // A closed or failed socket ends the loop through this catch; a Read that returns
                // zero ends it without an exception.
                _logger.LogDebug("The E6 Connect connection ended: {Message}", ex.Message);
            }

            // Reached however the loop ends, so Connected becomes false once the game side is
            // gone.
            Connected = false;
        }

        private void Handle(string json)
        {
            _logger.LogDebug("E6 Connect sent {Message}", json);
            try
            {
                // Only the Type field is checked first, and any other type is ignored. Parse
                // errors are logged, not thrown, so one bad message does not stop the reader
                // thread.
                if (string.Equals((string)JObject.Parse(json)["Type"], "ShotCompleteMessage", StringComparison.OrdinalIgnoreCase))
                {
                    ShotCompleteReceived?.Invoke(this, new ShotCompleteReceivedEventArgs(JsonConvert.DeserializeObject<ShotCompleteMessage>(json), 0));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while handling a message from E6 Connect. Details: {@Exception}", ex.GetType(), ex);
            }
        }
    }
}
