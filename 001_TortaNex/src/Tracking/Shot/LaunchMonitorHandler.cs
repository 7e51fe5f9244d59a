using TortaNex.Messaging.Models;
using TortaNex.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace TortaNex.Tracking.Shot
{
    /// <summary>
    /// Bridges one launch monitor client connection with the tracking system. It turns incoming
    /// JSON into shot and ball status events and sends tracking state messages back.
    /// </summary>
    internal class LaunchMonitorHandler
    {
        private readonly IFullSystemInterface _fsi;

        private IClient _connection;
        
        /// <summary>
        /// Set by AssignConnection, cleared by Shutdown.
        /// </summary>
        public bool Connected { get; private set; }

        public bool Ready { get; private set; }

        public bool IsWaitingForShot { get; private set; }

        public event EventHandler<ReceivedShotDataEventArgs> ShotDataReceived;

        public event EventHandler<BallStatusEventArgs> BallStatusChanged;

        public LaunchMonitorHandler(IFullSystemInterface fsi)
        {
            _fsi = fsi;
        }

        /// <summary>
        /// Assigns the client connection object from the CMS Tracking Client to this handler
        /// </summary>
        /// <param name="client"></param>
        public void AssignConnection(IClient client)
        {
            // Must be set before any send and before Shutdown, because both go through _connection
            // without a null check. An assigned client makes the launch monitor connected and
            // ready.
            _connection = client;
            Connected = true;
            Ready = true;
        }

        /// <summary>
        /// Receives and processes any launch monitor message received on the local server to the cms tracking client
        /// </summary>
        /// <param name="msg">The message received</param>
        public void ReceiveMessage(string msg)
        {
            // The match is case-insensitive on the Type property. A message without Type throws
            // here, and unknown types are ignored.
            var type = JObject.Parse(msg).Property("Type").Value.ToString().ToLower();

            // Based on the type of the message parse it accordingly
            switch (type)
            {
                case "lmshotdata":
                    // Construct and raise the event to have the tracking message handler process the message as regular shotMessage data

                    var lm_shotMsg = JsonConvert.DeserializeObject<LaunchMonitorShotData>(msg);
                    // The launch monitor carries no direction value, so the converted message
                    // always has BallDirection 0.
                    var shotMessage = lm_shotMsg.ConvertToShotMessage();

                    // Raised twice with the same object. The second raise changes Type and flips
                    // the first flag to true, so a handler must not keep the first instance and
                    // expect it to stay unchanged.
                    OnShotDataReceived(new ReceivedShotDataEventArgs(shotMessage, false, false, "launchmonitor - message 1 of 2"));

                    // Add another event to trigger the completion of the shot after a brief display delay
                    shotMessage.Type = "shotUpdateData";
                    OnShotDataReceived(new ReceivedShotDataEventArgs(shotMessage, true, false, "launchmonitor - message 2 of 2"));

                    break;

                case "ballready":
                    // Construct and raise the event to have the tracking message handler process the message as the ball is ready
                    var lm_ballReady = JsonConvert.DeserializeObject<LaunchMonitorBallReadyMessage>(msg);
                    // A false ReadyState reports Connected, not a disconnected state.
                    var state = lm_ballReady.ReadyState ? CameraBallDetectionStatus.Ready : CameraBallDetectionStatus.Connected;

                    OnBallStatusChanged(new BallStatusEventArgs(state, 0));

                    break;
            }
        }

        /// <summary>
        /// Notifies the launch monitor that the tracking client has shutdown
        /// </summary>
        public void Shutdown()
        {
            // The flags are cleared before the messages go out, and a Stop message is sent ahead
            // of the Disconnect message.
            Connected = false;
            Ready = false;
            this.StartWaitForShot(false);
            IsWaitingForShot = false;

            LaunchMonitorTrackingStateMessage lm_trackingMsg = new LaunchMonitorTrackingStateMessage();
            lm_trackingMsg.State = "Disconnect";
            lm_trackingMsg.StateInt = 0;

            // Send a message to the client to inform them of the disconnect
            SendMessage(
                JsonConvert.SerializeObject(lm_trackingMsg)
            );

            // Runs only after the disconnect message is written. If that write throws, the
            // connection is not released.
            _fsi.ShutdownLaunchMonitorConnection(_connection.ClientId);
        }

        /// <summary>
        /// A method to notify the client that the system tracking is waiting for a shot
        /// </summary>
        /// <param name="start"></param>
        public void StartWaitForShot(bool start)
        {
            var trackingMsg = new LaunchMonitorTrackingStateMessage();
            // StateInt values: 2 means Tracking, 1 means Stop, and 0 (used in Shutdown) means
            // Disconnect.
            trackingMsg.State = start ? "Tracking" : "Stop";
            trackingMsg.StateInt = start ? 2 : 1;

            // Send a message to the client to inform them of the tracking state
            SendMessage(
                JsonConvert.SerializeObject(trackingMsg)
            );
        }

        /// <summary>
        /// A method to notify the client that the shot has been completed
        /// </summary>
        public void SendShotCompleteMessage()
        {
            SendMessage(
                JsonConvert.SerializeObject(new LaunchMonitorShotCompleteMessage())
            );
        }

        /// <summary>
        /// Handlers run on the calling thread, before ReceiveMessage returns.
        /// </summary>
        public virtual void OnShotDataReceived(ReceivedShotDataEventArgs e)
        {
            ShotDataReceived?.Invoke(this, e);
        }

        public virtual void OnBallStatusChanged(BallStatusEventArgs e)
        {
            BallStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Sends a message to the launch monitor
        /// </summary>
        /// <param name="msg">The message to send</param>
        private void SendMessage(string msg)
        {
            // Convert the message to a byte array to send to the client
            var toSend = Encoding.UTF8.GetBytes(msg);

            // Send to the launch monitor 
            _connection.Stream.Write(toSend, 0, toSend.Length);
        }
    }

    /// <summary>
    /// The format of a launch monitor shot message
    /// </summary>
    public class LaunchMonitorShotData
    {
        /// <summary>
        /// Property names must match the JSON keys the launch monitor sends.
        /// </summary>
        public double ClubSpeed { get; set; }

        public double BallSpeed { get; set; }

        public double SmashFactor { get; set; }

        public double AttackAngle { get; set; }

        public double ClubPath { get; set; }

        public double LaunchAngle { get; set; }

        public double FaceAngle { get; set; }

        public double SpinRate { get; set; }

        public double SpinAxis { get; set; }

        public double CarryDistance { get; set; }

        public double TotalDistance { get; set; }

        public double Side { get; set; }

        public double SideTotal { get; set; }

        public LaunchMonitorShotData() { }

        /// <summary>
        /// Converts the launch monitor shot data into an equivalent ShotMessage object
        /// </summary>
        public ShotMessage ConvertToShotMessage()
        {
            // Carry, total distance, side, smash factor and attack angle are dropped. The doubles
            // are narrowed to float.
            return new ShotMessage
            {
                LaunchAngle = (float)LaunchAngle,
                BallSpeed = (float)BallSpeed,
                SpinAxis = (float)SpinAxis,
                SpinRate = (float)SpinRate,
                // There is no direction in the launch monitor message that we need to forward back on, default to straight
                BallDirection = 0,
                ClubHeadSpeed = (float)ClubSpeed,
                ClubAnglePath = (float)ClubPath,
                ClubAngleFace = (float)FaceAngle,
            };
        }
    }
}
