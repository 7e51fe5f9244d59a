/*
 * Connects a game client to the core over TCP and exchanges JSON objects written back to back with
 * no separator. Connect opens the socket, starts a background thread that reads and dispatches
 * each incoming object by its "Type" and then sends the authentication message. Every send runs
 * through one lock, because both callers and the reading thread (answering pings) write to the
 * same stream. Connection and send failures become ErrorMessageReceived events rather than
 * exceptions. The last error the core sent is kept so it can be raised again on request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TortaNex.Client.Messaging;
using TortaNex.Config;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using TortaNex.Tracking;

namespace TortaNex.Client
{
    /// <summary>
    /// A game client of the core: it connects over TCP, authenticates with its app key, sends the
    /// core's commands and raises an event for each message the core sends. Messages both ways are
    /// JSON objects written back to back. Events are raised on the client's reading thread.
    /// </summary>
    public class CoreClient
    {
        /// <summary>
        /// Sent as SecretKey in the authentication message.
        /// </summary>
        private readonly string _appKey;
        /// <summary>
        /// Passed as the sender of every event.
        /// </summary>
        private readonly object _owner;
        private readonly string _address;
        private readonly int _port;
        /// <summary>
        /// Writes come from callers and from the reading thread, which answers pings, so one lock
        /// keeps two messages from being interleaved on the stream.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Replaced on each Connect; a send before Connect fails inside Send's try and is reported
        /// as a connection failure.
        /// </summary>
        private TcpClient _tcpClient;
        /// <summary>
        /// Only errors sent by the core are kept here, not connection failures.
        /// </summary>
        private ErrorCommMessage _lastError;

        public event EventHandler<ReceivedGeneralMessageEventArgs> GeneralMessageReceived;
        public event EventHandler<ReceivedGeneralMessageEventArgs> ResponseMessageReceived;
        public event EventHandler<ReceivedShotMessageEventArgs> ShotMessageReceived;
        public event EventHandler<ReceivedShotMessageEventArgs> ShotUpdateMessageReceived;
        public event EventHandler<ReceivedCameraDetectionStatusEventArgs> CameraDetectionStatusReceived;
        public event EventHandler<ReceivedBoothDataEventArgs> BoothDataMessageReceived;
        public event EventHandler<ReceivedMessageRawOutputEventArgs> MessageRawOutputReceived;
        public event EventHandler<ReceivedGeneralMessageEventArgs> GameMessageReceived;
        public event EventHandler<ReceivedErrorCommMessageEventArgs> ErrorMessageReceived;

        /// <summary>
        /// The owner is the object the events are raised from.
        /// </summary>
        public CoreClient(string appKey, object owner, string address, int port)
        {
            _appKey = appKey;
            _owner = owner;
            _address = address;
            _port = port;
        }

        /// <summary>
        /// A connection that fails here or in a later send is told through ErrorMessageReceived,
        /// not thrown, so the owner's wait for the reply times out.
        /// </summary>
        public void Connect()
        {
            _tcpClient = new TcpClient();
            // The reading thread gets this local copy, so it keeps reading the client it was
            // started for even after another Connect replaces the field.
            var tcpClient = _tcpClient;
            try
            {
                tcpClient.Connect(_address, _port);
            }
            catch (SocketException ex)
            {
                // Only SocketException is reported; any other exception from Connect reaches the
                // caller.
                ReportConnectionFailure(ex);
                return;
            }

            // A background thread, so it does not keep the process alive; it is started before the
            // authentication goes out, so the core's reply is read as soon as it arrives.
            new Thread(() => Receive(tcpClient)) { IsBackground = true, Name = "CoreClient" }.Start();
            Send(new AuthenticationMessage
            {
                SecretKey = _appKey,
                ConnectionVersion = "1.0.0.0",
                GameType = GameType.Golf,
                ClientType = ClientType.Game,
                Time = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            });
        }

        /// <summary>
        /// Tells the core first when sendDisconnect is true, then closes the connection.
        /// </summary>
        public void Disconnect(bool sendDisconnect)
        {
            if (sendDisconnect)
            {
                // If this send fails it is reported, and the connection is still closed.
                Send(new StandardMessage { Type = "disconnect" });
            }

            // Closing makes the reading thread's read fail, which ends it; with no Connect yet
            // this does nothing.
            _tcpClient?.Close();
        }

        /// <summary>
        /// Commands go as a StandardMessage of type "command", with the command name and its text.
        /// </summary>
        public void SendStartStopTracking(bool start) => SendCommand(start ? "trackingstart" : "trackingend", "");

        public void SendPlayerRightLeftHanded(bool rightHanded) => SendCommand("playerhanded", rightHanded ? "right" : "left");

        public void SetPuttingMode(bool enabled, float distanceToPinFeet, bool forceIonPutting) =>
            SendCommand("setputtingmode", string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}", enabled.ToString().ToLower(), distanceToPinFeet, forceIonPutting.ToString().ToLower()));

        public void RequestBoothDataMessage() => SendCommand("boothdata", "");

        /// <summary>
        /// Raises ErrorMessageReceived again with the last error the core sent, if it sent one.
        /// </summary>
        public ErrorCommMessage GetLastError()
        {
            // Returns null without raising anything if the core has sent no error.
            if (_lastError != null)
            {
                ErrorMessageReceived?.Invoke(_owner, new ReceivedErrorCommMessageEventArgs { Data = _lastError });
            }

            return _lastError;
        }

        /// <summary>
        /// Answers a shot. The core's shot-complete message carries the results only, so the sim
        /// id and the shot are not sent.
        /// </summary>
        public void SendShotCompleteMessage(int simId, float distanceToPin, float carryDistance, float totalDistance, bool ballInHole, BallLocation ballLocation, ShotMessage shotMessage, float sideCarry, float sideTotal, float apex, float curve, float airTime)
        {
            // The constructor takes distance to pin, ball-in-hole, carry, total and location in
            // that order, which differs from this method's parameter order.
            Send(new ShotCompleteMessage(distanceToPin, ballInHole, carryDistance, totalDistance, ballLocation)
            {
                SideCarry = sideCarry,
                SideTotal = sideTotal,
                Apex = apex,
                Curve = curve,
                AirTime = airTime
            });
        }

        private void SendCommand(string command, string message) => Send(new StandardMessage("command", message, command));

        private void Send(object message)
        {
            // Serialized before taking the lock, so only the write is held under it.
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            try
            {
                lock (_sendLock)
                {
                    _tcpClient.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a closed or never-opened connection, is reported rather
                // than thrown.
                ReportConnectionFailure(ex);
            }
        }

        /// <summary>
        /// The timestamp is local time as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        private void ReportConnectionFailure(Exception ex) =>
            ErrorMessageReceived?.Invoke(_owner, new ReceivedErrorCommMessageEventArgs { Data = new ErrorCommMessage("Connection failed: " + ex.Message, "0", 0, true, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) });

        private void Receive(TcpClient tcpClient)
        {
            try
            {
                // SupportMultipleContent lets the reader go on after one top-level object ends, so
                // objects written back to back are read one at a time.
                var reader = new JsonTextReader(new StreamReader(tcpClient.GetStream(), Encoding.UTF8)) { SupportMultipleContent = true };
                // Read returns false when the core closes the stream, which ends the loop;
                // JObject.Load throws if the next value is not an object.
                while (reader.Read())
                {
                    Handle(JObject.Load(reader));
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
        }

        private void Handle(JObject message)
        {
            // Every message is first raised as compact raw JSON, whatever its type.
            MessageRawOutputReceived?.Invoke(_owner, new ReceivedMessageRawOutputEventArgs { RawMessage = message.ToString(Formatting.None) });

            // A missing "Type" gives null, which falls to the default branch and
            // GeneralMessageReceived.
            var type = (string)message["Type"];
            var general = new ReceivedGeneralMessageEventArgs { Type = type, Message = (string)message["Message"], Command = (string)message["Command"] };
            switch (type)
            {
                case "ping":
                    // Answered straight from the reading thread; the send lock keeps this from
                    // mixing with a caller's write.
                    Send(new StandardMessage("pong", "pong"));
                    break;
                case "response":
                    ResponseMessageReceived?.Invoke(_owner, general);
                    break;
                case "command":
                    GameMessageReceived?.Invoke(_owner, general);
                    break;
                case "shotData":
                    ShotMessageReceived?.Invoke(_owner, new ReceivedShotMessageEventArgs { ShotMessage = message.ToObject<ShotMessage>() });
                    break;
                case "shotUpdateData":
                    ShotUpdateMessageReceived?.Invoke(_owner, new ReceivedShotMessageEventArgs { ShotMessage = message.ToObject<ShotMessage>() });
                    break;
                case "cameraDetectionStatus":
                    CameraDetectionStatusReceived?.Invoke(_owner, new ReceivedCameraDetectionStatusEventArgs { CameraDetectionStatus = message.ToObject<CameraDetectionStatusMessage>() });
                    break;
                case "boothData":
                    BoothDataMessageReceived?.Invoke(_owner, new ReceivedBoothDataEventArgs { BoothData = message.ToObject<SimBoothDataMessage>() });
                    break;
                case "errorCommMessage":
                    // Stored before the event is raised, so GetLastError called from a handler
                    // already returns it.
                    _lastError = message.ToObject<ErrorCommMessage>();
                    ErrorMessageReceived?.Invoke(_owner, new ReceivedErrorCommMessageEventArgs { Data = _lastError });
                    break;
                default:
                    GeneralMessageReceived?.Invoke(_owner, general);
                    break;
            }
        }
    }
}
