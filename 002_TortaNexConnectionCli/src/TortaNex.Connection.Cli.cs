/*
 * Drives a remote core through a CoreClient from the console, either one typed command at a time
 * or from a list of command words after "-auto". Each command that expects a reply raises its own
 * CliVerbSignal before the request is sent, and a client event handler clears that signal when the
 * matching reply arrives. In automatic mode Main then polls the signal until it clears or about
 * sixty seconds pass. Handler output and most sent commands go through LogString to the console
 * and to an appended log file. The exit code is zero unless a wait timed out, in which case it is
 * the ErrorReturn value of the most recent timeout.
 */
using TortaNex.Client;
using TortaNex.Client.Messaging;
using TortaNex.Tracking;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace TortaNex.Connection.Cli
{
    /// <summary>
    /// A boolean flag guarded by a lock and shared between the thread that sends a command and the
    /// thread that raises client events. Raise sets the flag, Complete clears it, and
    /// WaitForSignalOrTimeout polls it.
    /// </summary>
    internal class CliVerbSignal
    {
        /// <summary>
        /// The limit is counted in polls, not time: Timeout*2 gives 120 polls of 500 ms each, which
        /// is about 60 seconds. Changing Period_ms without changing this doubling changes the real
        /// limit.
        /// </summary>
        private static readonly int Timeout = 60;
        private static readonly int Period_ms = 500;
        /// <summary>
        /// The wait message prints when the poll count is a multiple of 10, so at counts 0, 10, 20
        /// and so on. That is once on entry and then about every 5 seconds.
        /// </summary>
        private static readonly int Print_period = 10;
        public CliVerbSignal()
        {
            // The flag starts cleared, so a wait with no earlier Raise returns false at once.
            Signal = false;
        }

        public void Complete()
        {
            // This is called from client event handlers. Clearing the flag ends a running wait
            // within one poll period, which is at most 500 ms.
            Signal = false;
        }

        /// <summary>
        /// Raises the flag. The command that this signal waits for raises it before the command
        /// goes out, so a reply that arrives before the wait starts is not lost.
        /// </summary>
        public void Raise()
        {
            Signal = true;
        }

        /// <summary>
        /// Blocks the calling thread until Complete() clears the flag or the limit passes, and
        /// returns true only on timeout. A Complete() that arrived before this call ends the wait
        /// at once.
        /// </summary>
        public bool WaitForSignalOrTimeout(string message)
        {
            // This stays false unless the poll limit is reached.
            bool ret = false;
            int count = 0;
            // The flag is read again through the locked getter on every pass, so a Complete from a
            // handler thread is seen on the next check.
            while (Signal)
            {
                // Count 0 passes this test, so the message appears before the first sleep.
                if (count % Print_period == 0)
                {
                    Console.WriteLine(message);
                }
                Thread.Sleep(Period_ms);
                count++;
                // Count grows by exactly one per pass, so equality is reached. After 120 sleeps
                // the waiter clears the flag itself, which ends the loop and leaves the signal
                // ready for the next Raise.
                if (count == (Timeout*2))
                {
                    // If the reply arrives after this, its Complete sets the flag to false again,
                    // which has no effect.
                    Signal = false;
                    ret = true;
                }
            }
            return ret;
        }
        #region Signal
        /// <summary>
        /// Both the getter and the setter lock on this private object, so reads and writes of
        /// _signal from different threads take turns.
        /// </summary>
        private readonly object _lockObj = new object();
        private bool _signal;
        private bool Signal
        {
            get
            {
                lock (_lockObj) { return _signal; }
            }
            set
            {
                lock (_lockObj)
                { _signal = value; }
            }
        }
        #endregion Signal
    }

    internal class Program
    {
        /// <summary>
        /// Main casts these to int for the process exit code, so their order fixes the codes: None
        /// is 0, ConnectionTimeout is 1, and so on up to NoPutModeTimeout at 9. Inserting a member
        /// shifts every later code.
        /// </summary>
        private enum ErrorReturn
        {
            None,
            ConnectionTimeout,
            StartTrackingTimeout,
            ShotTimeout,
            StopTrackingTimeout,
            RightHandTimeout,
            LeftHandTimeout,
            BoothDataTimeout,
            PutModeTimeout,
            NoPutModeTimeout
        }

        /// <summary>
        /// These fields are public instance fields so that the static Main can wait on them through
        /// its Program instance.
        /// </summary>
        public CliVerbSignal ShotSignal         = new CliVerbSignal();
        public CliVerbSignal ConnectSignal      = new CliVerbSignal();
        public CliVerbSignal PlayerhandSignal   = new CliVerbSignal();
        public CliVerbSignal BoothdataSignal    = new CliVerbSignal();
        public CliVerbSignal PutmodeSignal      = new CliVerbSignal();
        /// <summary>
        /// Start tracking and stop tracking share this signal. An ack for either command clears it.
        /// </summary>
        public CliVerbSignal TrackingSignal     = new CliVerbSignal();
        /// <summary>
        /// These are the only words accepted in automatic mode. The words "h", "help" and "exit"
        /// are not listed, so they are rejected there, even though InputSwitch handles them in
        /// interactive mode.
        /// </summary>
        private static readonly string[] _options = new []
        {
            "c",
            "connect",
            "d",
            "disconnect",
            "sa",
            "start",
            "so",
            "stop",
            "rt",
            "right",
            "lf",
            "left",
            "bt",
            "booth",
            "pt",
            "putter",
            "np",
            "noput",
            "er",
            "error",
            "ts",
            "shoot"
        };
        private readonly CoreClient _cc;

        public Program()
        {
            // The client receives this Program instance along with the key, address and port. The
            // core's address is the CoreAddress setting in the tool's App.config.
            _cc = new CoreClient("<APP_KEY>", this, ConfigurationManager.AppSettings["CoreAddress"], 12212);

            // The handlers are attached in the constructor, so they are in place before Main
            // issues any command.
            _cc.GeneralMessageReceived += (object client, ReceivedGeneralMessageEventArgs e) =>
            {
                LogString("General Message Handler:\n" + GetGeneralString(e));
            };
            _cc.ResponseMessageReceived += (object client, ReceivedGeneralMessageEventArgs e) =>
            {
                LogString("Received Message Handler:\n" + GetGeneralString(e));
                // Each test matches Command and Message exactly and is case-sensitive. Any other
                // reply is only logged, and the waiting signal stays raised until its timeout.
                if (e.Command.Equals("initialize") && e.Message.Equals("good"))
                {
                    ConnectSignal.Complete();
                }
                if (e.Command.Equals("playerhanded") && e.Message.Equals("ack"))
                {
                    PlayerhandSignal.Complete();
                }
                if (e.Command.Equals("setputtingmode") && e.Message.Equals("ack"))
                {
                    PutmodeSignal.Complete();
                }
                // This signal is cleared by a "trackingstart" ack or a "trackingend" ack,
                // whichever of the two arrives.
                if ((e.Command.Equals("trackingstart") && e.Message.Equals("ack")) || 
                    (e.Command.Equals("trackingend") && e.Message.Equals("ack")))
                {
                    TrackingSignal.Complete();
                }

            };
            // A shot message is only logged. The wait for a shot ends on the shot update message
            // handled below.
            _cc.ShotMessageReceived += (object client, ReceivedShotMessageEventArgs e) =>
            {
                LogString("Shot Message Handler:\n" + GetShotDataString(e));
            };
            _cc.ShotUpdateMessageReceived += (object client, ReceivedShotMessageEventArgs e) =>
            {
                LogString("Shot Update Message Handler:\n" + GetShotDataString(e) + "\nSending Shot Complete Message\n");
                // Each shot update is answered at once with a shot-complete message. It carries
                // the incoming SimID and shot message plus fixed values, and then ShotSignal is
                // cleared.
                _cc.SendShotCompleteMessage(e.ShotMessage.SimID, 100f, 100f, 120f, false, BallLocation.HitStripe, e.ShotMessage, 5.0f, 10f, 100f, 2f, 15f);
                ShotSignal.Complete();
            };
            _cc.CameraDetectionStatusReceived += (object client, ReceivedCameraDetectionStatusEventArgs e) =>
            {
                LogString("Camera Detect Message Handler:\n" + GetCameraDetectString(e));
            };
            _cc.BoothDataMessageReceived += (object client, ReceivedBoothDataEventArgs e) =>
            {
                // Any booth data message clears the booth signal; its content is not checked.
                LogString("Booth Data Message Handler:\n" + GetBoothDataString(e));
                BoothdataSignal.Complete();
            };
            _cc.MessageRawOutputReceived += (object client, ReceivedMessageRawOutputEventArgs e) =>
            {
                LogString("Raw Output Message Handler:\n" + e.RawMessage);
            };
            _cc.GameMessageReceived += (object client, ReceivedGeneralMessageEventArgs e) =>
            {
                LogString("Game Message Handler:\n" + GetGeneralString(e));
            };
            // An error message is only logged and clears no signal. A command the core rejects
            // therefore still waits out its full timeout.
            _cc.ErrorMessageReceived += (object client, ReceivedErrorCommMessageEventArgs e) =>
            {
                LogString("Error Message Handler:\n" + GetErrorString(e));
            };
        }

        public void Connect()
        {
            // The signal is raised before Connect, so an "initialize"/"good" reply that comes back
            // quickly clears a flag that is already set and is not lost.
            ConnectSignal.Raise();
            _cc.Connect();
        }

        /// <summary>
        /// Disconnect raises no signal. In automatic mode it is followed only by the fixed 500 ms
        /// pause.
        /// </summary>
        public void Disconnect()
        {
            _cc.Disconnect(true);
        }

        public void StartTracking()
        {
            // The shot can only come once tracking has started, and may come before its wait.
            TrackingSignal.Raise();
            ShotSignal.Raise();
            _cc.SendStartStopTracking(true);
        }

        public void StopTracking()
        {
            // The same signal as start tracking; see the note on TrackingSignal.
            TrackingSignal.Raise();
            _cc.SendStartStopTracking(false);
        }

        public void SendRightLeftHanded(bool rightHanded)
        {
            // Both right and left use this one signal, cleared by a "playerhanded" ack.
            PlayerhandSignal.Raise();
            _cc.SendPlayerRightLeftHanded(rightHanded);
        }

        public void SendPuttingMode(bool mode, bool ion = false)
        {
            PutmodeSignal.Raise();
            // The same method serves "putter" and "noput"; only the mode flag differs. The ion
            // argument defaults to false, and both callers pass false.
            _cc.SetPuttingMode(mode, 10f, ion);
        }

        public void GetBoothData()
        {
            BoothdataSignal.Raise();
            _cc.RequestBoothDataMessage();
        }

        public void GetError()
        {
            // No signal is raised for this request. Any reply appears only through the handlers'
            // log output.
            _cc.GetLastError();
        }

        public static void Help()
        {
            Console.WriteLine("Commands Help:\n" +
                "   c | connect:\n" +
                "      Connect to tortanex.\n" +
                "   d | disconnect:\n" +
                "      Disconnect from tortanex.\n" +
                "   sa | start:\n" +
                "      Start tortanex shot tracking\n" +
                "   so | stop:\n" +
                "      Stop shot tracking\n" +
                "   rt | right:\n" +
                "      Send player right handed\n" +
                "   lf | left:\n" +
                "      Send player left handed\n" +
                "   pt | puttter:\n" +
                "      Send putting mode True\n" +
                "   np | noput:\n" +
                "      Send putting mode False\n" +
                "   bt | booth:\n" +
                "       Request boothdata from core\n" +
                "   er | error:\n" +
                "       Request last errot from core"
                );
        }

        private static void LogString(string s)
        {
            // The timestamp is in local time with a 24-hour clock, formatted as year-month-day, an
            // underscore, then hours:minutes:seconds.
            string line = $"{DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss")} - {s}";

            // The console write happens outside the lock. Only the file append is done one at a
            // time.
            Console.WriteLine(line);

            // Handlers and the main thread can all log at once. The writer lock with an
            // int.MaxValue timeout makes appends to the shared file run one at a time; it is
            // released after the writer is disposed, also when writing fails.
            _fileLock.AcquireWriterLock(int.MaxValue);
            try
            {
                using StreamWriter outputFile = File.AppendText("ClientCliLog.txt");

                outputFile.WriteLine(line);
            }
            finally
            {
                _fileLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Sends the command for one word and logs the call. It never waits for a reply. In
        /// interactive mode replies therefore show up later through the handlers; only Main's
        /// automatic loop waits.
        /// </summary>
        private void InputSwitch(string input)
        {
            switch (input)
            {
                case "c":
                case "connect":
                    //Connect to Core
                    Connect();
                    LogString("CoreClient.Connect() called");
                    break;
                case "d":
                case "disconnect":
                    //Send online disable message
                    Disconnect();
                    LogString("CoreClient.Disconnect() called");
                    break;
                case "h":
                case "help":
                    Help();
                    break;
                case "sa":
                case "start":
                    //Send the start/stop tracking command
                    StartTracking();
                    LogString("CoreClient Start Tracking called");
                    break;
                case "so":
                case "stop":
                    //Send the start/stop tracking command
                    StopTracking();
                    LogString("CoreClient Stop Tracking called");
                    break;
                case "rt":
                case "right":
                    //Send Player Right-Handed Command to Core
                    SendRightLeftHanded(true);
                    LogString("CoreClient Send Right Handed called");
                    break;
                case "lf":
                case "left":
                    //Send Player Left-Handed Command to Core
                    SendRightLeftHanded(false);
                    LogString("CoreClient Send Left Handed called");
                    break;
                case "bt":
                case "booth":
                    //Request Booth Data from Core
                    GetBoothData();
                    LogString("CoreClient.GetBoothData() called");
                    break;
                case "pt":
                case "putter":
                    //Set Putting Mode 
                    SendPuttingMode(true, false);
                    LogString("CoreClient Send Putting mode True called");
                    break;
                case "np":
                case "noput":
                    //Set Non-Putting Mode
                    SendPuttingMode(false, false);
                    LogString("CoreClient Send Putting mode False called");
                    break;
                case "er":
                case "error":
                    GetError();
                    LogString("CoreClient.GetError() called");
                    break;
                // These words send nothing. "ts"/"shoot" only matter to Main's wait on ShotSignal,
                // and "exit" only ends the interactive loop.
                case "ts":
                case "shoot":
                case "exit":
                    break;
                // Any other word, including an empty line, is logged as invalid and followed by
                // the help text.
                default:
                    LogString("Invalid command entered: " + input);
                    Help();
                    break;
            }
        }

        /// <summary>
        /// The formatters from here on turn each kind of event argument into indented "Name =
        /// value" lines for LogString.
        /// </summary>
        private static string GetGeneralString(ReceivedGeneralMessageEventArgs e)
        {
            return $"   Type = {e.Type}\n   Message = {e.Message}\n   Command = {e.Command}";
        }

        private static string GetShotDataString(ReceivedShotMessageEventArgs e)
        {
            return $"   SimID = {e.ShotMessage.SimID}" +
                $"\n   ShotID = {e.ShotMessage.ShotID}" +
                $"\n   RecommendPuttDetected = {e.ShotMessage.RecommendPuttDetected}" +
                $"\n   TrackingUsed = {e.ShotMessage.TrackingUsed}" +
                $"\n   CamUsed = {e.ShotMessage.CamUsed}" +
                $"\n   BallSpeed = {e.ShotMessage.BallSpeed}" +
                $"\n   LaunchAngle = {e.ShotMessage.LaunchAngle}" +
                $"\n   BallDirection = {e.ShotMessage.BallDirection}" +
                $"\n   SpinAxis = {e.ShotMessage.SpinAxis}" +
                $"\n   SpinRate = {e.ShotMessage.SpinRate}" +
                $"\n   ScreenCollisionX = {e.ShotMessage.ScreenCollisionX}" +
                $"\n   ScreenCollisionY = {e.ShotMessage.ScreenCollisionY}" +
                $"\n   BackSpin = {e.ShotMessage.BackSpin}" +
                $"\n   SideSpin = {e.ShotMessage.SideSpin}" +
                $"\n   ClubAngleFace = {e.ShotMessage.ClubAngleFace}" +
                $"\n   ClubAnglePath = {e.ShotMessage.ClubAnglePath}" +
                $"\n   ClubHeadSpeed = {e.ShotMessage.ClubHeadSpeed}" +
                $"\n   VelocityX = {e.ShotMessage.VelocityX}" +
                $"\n   VelocityY = {e.ShotMessage.VelocityY}" +
                $"\n   VelocityZ = {e.ShotMessage.VelocityZ}" +
                $"\n   TeeFrameX = {e.ShotMessage.TeeFrameX}" +
                $"\n   TeeFrameY = {e.ShotMessage.TeeFrameY}" +
                $"\n   ScreenFrameX = {e.ShotMessage.ScreenFrameX}" +
                $"\n   ScreenFrameY = {e.ShotMessage.ScreenFrameY}" +
                $"\n   DemoHandThrownBall = {e.ShotMessage.DemoHandThrownBall}" +
                $"\n   ThrownBallOriginX = {e.ShotMessage.ThrownBallOriginX}" +
                $"\n   ThrownBallOriginY = {e.ShotMessage.ThrownBallOriginY}" +
                $"\n   ThrownBallOriginZ = {e.ShotMessage.ThrownBallOriginZ}";
        }

        private static string GetCameraDetectString(ReceivedCameraDetectionStatusEventArgs e)
        {
            return $"   Type = {e.CameraDetectionStatus.Type}" +
                $"\n   CameraBallDetectionStatus = {e.CameraDetectionStatus.CameraBallDetectionStatus}" +
                $"\n   TargetLineOffset = {e.CameraDetectionStatus.TargetLineOffset}";
        }

        private static string GetBoothDataString(ReceivedBoothDataEventArgs e)
        {
            return $"   SimModel = {e.BoothData.SimModel}" +
                $"\n   SimID = {e.BoothData.SimID}" +
                $"\n   TrackingDevice = {e.BoothData.TrackingDevice}" +
                $"\n   TrackingVersion = {e.BoothData.TrackingVersion}" +
                $"\n   FrameSpacing = {e.BoothData.FrameSpacing}" +
                $"\n   ImageWidth = {e.BoothData.ImageWidth}" +
                $"\n   ImageHeight = {e.BoothData.ImageHeight}" +
                $"\n   SwingCatalystEnabled = {e.BoothData.SwingCatalystEnabled}" +
                $"\n   SwingCatalystPromptOnStart = {e.BoothData.SwingCatalystPromptOnStart}" +
                $"\n   TrackingWidth = {e.BoothData.TrackingWidth}" +
                $"\n   TrackingHeight = {e.BoothData.TrackingHeight}" +
                $"\n   TeeToScreen = {e.BoothData.TeeToScreen}" +
                $"\n   CenterlineOffset = {e.BoothData.CenterlineOffset}" +
                $"\n   IonEnabled = {e.BoothData.IonEnabled}" +
                $"\n   DualIon = {e.BoothData.DualIon}";
        }

        private static string GetErrorString(ReceivedErrorCommMessageEventArgs e)
        {
            return $"   Message = {e.Data.Message}" +
              $"\n   ErrorCode = {e.Data.ErrorCode}" +
              $"\n   SeverityLevel = {e.Data.SeverityLevel}" +
              $"\n   CriticalFailure = {e.Data.CriticalFailure}" +
              $"\n   TimeStamp = {e.Data.TimeStamp}";
        }
        //Locking object for the log file
        private static readonly ReaderWriterLock _fileLock = new ReaderWriterLock();

        private static int Main(string[] args)
        {
            int ret = 0;
            // The Program is built first so that its constructor attaches every handler before any
            // command is sent.
            Program p = new Program();
            LogString("TortaNex CLient Test Tool Starting...");
            // Automatic mode is used only when the first argument is exactly "-auto". Any other
            // arguments fall through to the interactive loop.
            if (args.Length > 0 && args[0].Equals("-auto"))
            {
                LogString("Automatic Mode Begin");
                // For example, "-auto c sa ts so d" gives five commands to run in order.
                string[] commands = args.Skip(1).ToArray();
                if (commands.Length == 0)
                {
                    LogString("Error: No Arguments present for automatic mode");
                    LogString("Exiting...");
                    // A missing command list ends the run with exit code 0.
                    return 0;
                }
                bool valid = true; string argument = "";
                // The loop stops at the first unknown word, and argument keeps that word. For
                // example, with "c x sa" it stops at "x" with valid false.
                foreach(string command in commands )
                {
                    valid = _options.Contains(command);
                    argument = command;
                    if(!valid) { break; }
                }
                // Every word is checked before any command is sent, so an invalid list sends
                // nothing.
                if (!valid)
                {
                    LogString($"Error: Invalid argument found \"{argument}\"");
                    LogString("Exiting...");
                    return 0;
                }
                // Trace for "c sa ts": "c" raises ConnectSignal, connects and waits; "sa" raises
                // TrackingSignal and ShotSignal, sends, and waits for the tracking ack; "ts" sends
                // nothing and waits until a shot update clears ShotSignal.
                foreach (string input in commands)
                {
                    // The command raises its signal and is sent; then the wait for its reply starts.
                    p.InputSwitch(input);
                    switch (input)
                    {
                        case "c":
                        case "connect":
                            if (p.ConnectSignal.WaitForSignalOrTimeout("Waiting for Connection message response.."))
                            {
                                LogString("Timeout waiting for Connection message response");
                                // A timeout only records its code and the run goes on. Each later
                                // timeout overwrites ret, and a later success does not reset it.
                                ret = (int)ErrorReturn.ConnectionTimeout;
                            }
                            // Using continue skips the 500 ms pause at the bottom of the loop for
                            // every command that has a wait.
                            continue;
                        case "sa":
                        case "start":
                            if (p.TrackingSignal.WaitForSignalOrTimeout("Waiting for Start Tracking message response.."))
                            {
                                LogString("Timeout waiting for Start Tracking message response");
                                ret = (int)ErrorReturn.StartTrackingTimeout;
                            }
                            continue;
                        case "ts":
                        case "shoot":
                            // If no "start" came earlier in the list, ShotSignal was never raised,
                            // so this wait returns false at once.
                            if (p.ShotSignal.WaitForSignalOrTimeout("Waiting for Shot.."))
                            {
                                LogString("Timeout waiting for shot message response");
                                ret = (int)ErrorReturn.ShotTimeout;
                            }
                            continue;
                        case "so":
                        case "stop":
                            if (p.TrackingSignal.WaitForSignalOrTimeout("Waiting for Stop Tracking message response.."))
                            {
                                LogString("Timeout waiting for Stop Tracking message response");
                                ret = (int)ErrorReturn.StopTrackingTimeout;
                            }
                            continue;
                        case "rt":
                        case "right":
                            if (p.PlayerhandSignal.WaitForSignalOrTimeout("Waiting for Right Hand message response.."))
                            {
                                LogString("Timeout waiting for Right Hand message response");
                                ret = (int)ErrorReturn.RightHandTimeout;
                            }
                            continue;
                        case "lf":
                        case "left":
                            if (p.PlayerhandSignal.WaitForSignalOrTimeout("Waiting for Left Hand message response.."))
                            {
                                LogString("Timeout waiting for  Left Hand message response");
                                ret = (int)ErrorReturn.LeftHandTimeout;
                            }
                            continue;
                        case "bt":
                        case "booth":
                            if (p.BoothdataSignal.WaitForSignalOrTimeout("Waiting for Booth Data message response.."))
                            {
                                LogString("Timeout waiting for Booth Data message response");
                                ret = (int)ErrorReturn.BoothDataTimeout;
                            }
                            continue;
                        case "pt":
                        case "putter":
                            if (p.PutmodeSignal.WaitForSignalOrTimeout("Waiting for Putting Mode message response.."))
                            {
                                LogString("Timeout waiting for Putting Mode message response");
                                ret = (int)ErrorReturn.PutModeTimeout;
                            }
                            continue;
                        case "np":
                        case "noput":
                            if (p.PutmodeSignal.WaitForSignalOrTimeout("Waiting for Non-putting Mode message response.."))
                            {
                                LogString("Timeout waiting for Non-putting Mode message response");
                                ret = (int)ErrorReturn.NoPutModeTimeout;
                            }
                            continue;
                    }
                    // Only words with no wait of their own reach this point, namely the disconnect
                    // and error commands.
                    Thread.Sleep(500);
                }
            }
            else
            {
                string input = "";
                // Interactive mode leaves ret at 0, so it always exits with code 0.
                while (input != "exit")
                {
                    Console.Write("Enter command: ");
                    input = Console.ReadLine();
                    // ReadLine returns null at the end of input, for example when the input is
                    // redirected. This ends the loop the same way "exit" does.
                    if (input == null) { break; }

                    p.InputSwitch(input);
                }
            }
            LogString("Exiting...");
            return ret;
        }
    }
}
