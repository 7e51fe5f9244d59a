/*
 * Adapts an Ion camera controller wrapper to the swing-handler contract used by the rest of the
 * system. Initialize stores the system interface and restarts shot watching. StartLookingForShot
 * puts the controller in game and starts a background task that polls ball placement and raises
 * BallStatusChanged. When the game reports a launch through ShotDetected, results come back
 * through the wrapper's ResultReady event into OnResultReady, which raises ShotUpdateDataReceived;
 * if none arrives in time, an estimated shot built by CalculateDummyData is raised instead.
 * ShotCompleted then returns distances to the controller and saves and sends the recording. The
 * flags _resultsFired, ShotCompleteFired, _dummyDataUsed and _watchForBall carry state between
 * these calls and threads.
 */
using TortaNex.Config;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TortaNex.Tracking.Swing
{
    /// <summary>
    /// Owns one Ion3Wrapper for its whole lifetime; Dispose unsubscribes from it and disposes it,
    /// so the handler cannot be reused afterwards.
    /// </summary>
    public class Ion3Handler : ISwingHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly TortaNexSettings _tortaNexSettings;

        /// <summary>
        /// Controller wrapper handed in by the constructor. Its ResultReady event is wired to
        /// OnResultReady, and every controller command in this class goes through it.
        /// </summary>
        private readonly Ion3Wrapper _ion3;

        private readonly int _isArmedDelay = 100;
        /// <summary>
        /// Used in log text and, lowercased, in the SystemObject of normal shot messages. The
        /// constructor replaces it only when the configured device name matches one of its cases.
        /// </summary>
        private readonly string _ionCamName = "Ion 3";

        /// <summary>
        /// Loop condition of the polling task. StartLookingForShot sets it, and StopLookingForShot
        /// and Shutdown clear it, so the loop ends at its next check.
        /// </summary>
        private bool _watchForBall = true;
        /// <summary>
        /// Cleared only by TriggerEmptyData. The next non-putting result then has its spin and club
        /// values replaced by an estimate, and the flag is set back to true.
        /// </summary>
        private bool _goodBallData = true;
        /// <summary>
        /// Cleared by ShotDetected and set by OnResultReady. The fallback task started in
        /// ShotDetected reads it after the delay to decide whether to send an estimated shot.
        /// </summary>
        private bool _resultsFired = false;

        /// <summary>
        /// Keeps a second polling task from starting while one is still flagged as running.
        /// </summary>
        private bool _watchingForBallStatusChanges;

        /// <summary>
        /// The last launch values from ShotDetected or TriggerEmptyData are the only inputs
        /// CalculateDummyData uses to build an estimate.
        /// </summary>
        private float _lastLaunchDirection;
        private float _lastLaunchAngle;
        private float _lastBallSpeed;

        /// <summary>
        /// Only changes logging in SaveLastShot; the saving itself is the same either way.
        /// </summary>
        private bool _debuggingMode = false;

        /// <summary>
        /// Set whenever an estimate replaces real spin data. ShotCompleted then sends the
        /// estimate's spin to the controller, and SaveLastShot skips the frame buffer. Only
        /// StartLookingForShot resets it.
        /// </summary>
        private bool _dummyDataUsed = false;
        /// <summary>
        /// Set only by the first Initialize call. ShotDetected and SendLastEIFFile read it, so both
        /// depend on Initialize having run.
        /// </summary>
        private IFullSystemInterface _fsi;
        /// <summary>
        /// Always assigned together with setting _dummyDataUsed, so ShotCompleted reads the
        /// estimate that belongs to the current shot.
        /// </summary>
        private ClubAnalysisResult _lastDummyDataUsed;
        /// <summary>
        /// Read by GetLastClubUsed; OnResultReady writes it, and the putting branch sets it to
        /// putter.
        /// </summary>
        private GolfClubType _lastClubTypeUsed;

        /// <summary>
        /// Only the polling loop sets this to true, on a one-ball reading. Initialize,
        /// StartLookingForShot and OnResultReady clear it, so each shot needs a fresh one-ball
        /// reading before it counts as allowed.
        /// </summary>
        public bool AllowShots { get; private set; } = false;

        public float CenterlineOffsetFromTee { get; private set; } = 0.0f;

        /// <summary>
        /// Written only by the polling task, which resets it to PLACEHOLDER_FRESH whenever a loop
        /// starts.
        /// </summary>
        public BallFindResult CurrentBallStatus { get; private set; }

        /// <summary>
        /// True only while the latest polled status is one ball; any other status clears it.
        /// </summary>
        public bool IsArmed { get; private set; } = false;

        public bool IsCameraAvailable => _ion3 != null && _ion3.IsCameraReady();

        public bool IsInIonPuttingMode { get; private set; } = false;

        public bool IsInitialized { get; private set; } = false;

        public bool IsInSimulationMode { get; set; }

        /// <summary>
        /// Guard for StartLookingForShot. Cleared by StopLookingForShot and by OnResultReady.
        /// </summary>
        public bool IsWaitingForShot { get; private set; } = false;

        /// <summary>
        /// Target line offset in inches, as returned by GetTargetLineOffset and rounded to six
        /// decimals by the polling loop.
        /// </summary>
        public float LastTargetLineOffset { get; private set; } = 0.0f;

        public bool RightHandedPlayer { get; private set; }

        /// <summary>
        /// Stops repeated ShotCompleted calls for one result from sending distances or saving the
        /// recording twice.
        /// </summary>
        public bool ShotCompleteFired { get; private set; } = false;

        /// <summary>
        /// Set by StartLookingForShot and cleared each time a shot update event is raised.
        /// </summary>
        public bool StartTrackingCalled { get; private set; } = false;

        public bool UseSwingViewer { get; set; } = false;

        /// <summary>
        /// Milliseconds ShotDetected waits for a controller result before raising an estimated
        /// shot.
        /// </summary>
        public int UpdateMessageFallbackDelay { get; set; } = 200;

        /// <summary>
        /// Reports zero until Initialize has succeeded, even when a wrapper is present.
        /// </summary>
        public int NumCameras
        {
            get
            {
                if(_ion3 != null && IsInitialized)
                {
                    return _ion3.GetNumberOfCameras();
                }

                return 0;
            }
        }

        /// <summary>
        /// Raised from OnResultReady on the thread that calls it, or from the fallback task on a
        /// thread-pool thread.
        /// </summary>
        public event EventHandler<ReceivedShotDataEventArgs> ShotUpdateDataReceived;
        /// <summary>
        /// Raised from the polling task, so handlers run on a thread-pool thread.
        /// </summary>
        public event EventHandler<BallStatusEventArgs> BallStatusChanged;
        public event EventHandler<HardwareExceptionThrownEventArgs> HardwareExceptionThrown;

        /// <summary>
        /// Picks the camera name from settings and subscribes to the wrapper's results. The
        /// controller itself is not started here; Initialize does that.
        /// </summary>
        public Ion3Handler(ILogger<Ion3Handler> logger, TortaNexSettings tortaNexSettings, Ion3Wrapper ion3DLL)
        {
            _logger = logger;
            _tortaNexSettings = tortaNexSettings;

            // The match ignores case, so a setting of "ION2.5" becomes "ion2.5" and selects the
            // name "Ion2.5". A value with no matching case keeps the default name.
            switch (_tortaNexSettings.IonDevice.ToLower())
            {
                case "ion2":
                    _ionCamName = "Ion2";
                    break;
                case "ion2.5":
                    _ionCamName = "Ion2.5";
                    break;
                case "ion3":
                    _ionCamName = "Ion3";
                    break;
                case "testing":
                    _ionCamName = "TestingCam";
                    break;
                case "test":
                    _ionCamName = "TestCam";
                    break;
                case "demo":
                    _ionCamName = "DemoCam";
                    break;
            }

            try
            {
                _ion3 = ion3DLL;
                // After this subscription, every result the wrapper reports runs OnResultReady,
                // until Dispose removes it.
                _ion3.ResultReady += OnResultReady;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while assigning the ion3 controller objet and attaching an event handler. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Returns the controller's Initialize result. The steps after it run whether that result
        /// is true or false.
        /// </summary>
        public bool Initialize(IFullSystemInterface fsi)
        {
            _logger.LogTrace("Ion3Handler Initialize called.");

            // A later call with a different interface keeps the first one.
            if (_fsi == null)
            {
                _fsi = fsi;
            }

            try
            {
                _logger.LogDebug("Initializing the ion3 controller");
                IsInitialized = _ion3.Initialize();

                // Set the initial Simulation Mode state if we're in Sim Mode:
                if (IsInSimulationMode)
                {
                    // Simulation mode is only switched on when the simulation files are found;
                    // otherwise the failure is logged and initialization continues without it.
                    if (FileHelper.ValidateIon3SimModeAvailable()) // attempt to find a simulation shot
                    {
                        _logger.LogDebug("Setting simulation mode for Ion3");
                        _ion3.ToggleSimulationMode(IsInSimulationMode);
                    }
                    else
                    {
                        _logger.LogDebug("Failed to set Ion3-ToggleSimulationMode due to missing \"Simulation\" folders in Program Data.");
                    }
                }

                SetInGameStatus(false);

                // SetGolferHand stops and then starts looking for a shot. So when Initialize
                // returns, the controller is back in game and the polling loop has been started,
                // even though in-game status was just set to false.
                SetGolferHand(true); // right hand default

                // Cleared after the restart, so shots stay disallowed until the polling loop sees
                // exactly one ball.
                AllowShots = false;

                _logger.LogDebug("The result from initializing the ion3 controller is {IsInitialized}", IsInitialized);

                return IsInitialized;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'Initialize' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);

                return false;
            }
        }

        /// <summary>
        /// Clears the loop flag first so the polling task stops reading from the controller while
        /// it closes.
        /// </summary>
        public bool Shutdown()
        {
            _logger.LogTrace("Shutdown called");

            try
            {
                _watchForBall = false;

                SetInGameStatus(false);

                // Close's return value is stored in IsInitialized, and the method returns its
                // negation, so Shutdown returns true exactly when Close returns false.
                IsInitialized = _ion3.Close();

                return !IsInitialized;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'Close' on the ion3 controller and disposing of the object. Details: {@Exception}", ex.GetType(), ex);

                return false;
            }
        }

        /// <summary>
        /// Repeated calls do nothing while IsWaitingForShot is true. If a controller call throws
        /// after the flags are set, IsWaitingForShot stays true, and later calls also do nothing
        /// until StopLookingForShot or a result clears it.
        /// </summary>
        public void StartLookingForShot()
        {
            _logger.LogTrace("StartLookingForShot called");

            try
            {
                if (!IsWaitingForShot)
                {
                    StartTrackingCalled = true;
                    IsWaitingForShot = true;
                    // Must be true before WatchForBallStatusChange starts the task, or the loop
                    // would exit on its first check.
                    _watchForBall = true;
                    _dummyDataUsed = false; // reset any "issues" with no swing data being picked up...

                    SetInGameStatus(true);
                    _ion3.StartLookingForBall();
                    AllowShots = false;

                    // Starts no second task if one is still flagged as running.
                    WatchForBallStatusChange();

                    _logger.LogDebug("The ion3 handler is now watching for a shot");
                }
                else
                {
                    _logger.LogDebug("The ion3 handler is already watching for a shot");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while starting to look for shot from the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Blocks the caller for about 2.5 seconds (1000 + 1250 + 250 ms of synchronous waits). It
        /// injects a random ball and turns injection on for about 1250 ms. It has no try/catch, so
        /// controller errors reach the caller, and it does not start the polling loop.
        /// </summary>
        public void StartLookingForSimShot()
        {
            _logger.LogTrace("StartLookingForSimShot called");
            _logger.LogDebug(_ionCamName + " starting sim-mode \"watch for ball\"");

            IsWaitingForShot = true;
            SetInGameStatus(true);
            _ion3.StartLookingForBall();
            Task.Delay(1000).Wait();
            _ion3.InjectRandomNewBall();
            _ion3.ToggleBallInjection();
            Task.Delay(1250).Wait();
            _ion3.ToggleBallInjection();
            Task.Delay(250).Wait();
            _logger.LogDebug(_ionCamName + " running sim-mode \"watch for ball\"");
        }

        /// <summary>
        /// Only clears the flags and stops the controller's ball search. It does not wait for the
        /// polling task, which ends once it next checks _watchForBall.
        /// </summary>
        public void StopLookingForShot()
        {
            _logger.LogTrace("StopLookingForShot called");

            try
            {
                IsWaitingForShot = false;
                _watchForBall = false;

                _ion3.StopLookingForBall();

                _logger.LogDebug("The ion3 controller stopped looking for a shot");
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'StopLookingForBall' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Wraps the hand change in a stop and restart of shot watching. Because the stop clears
        /// IsWaitingForShot, the restart always passes its guard, which also resets _dummyDataUsed
        /// and StartTrackingCalled.
        /// </summary>
        public void SetGolferHand(bool rightHand)
        {
            _logger.LogTrace("SetGolferHand called with the following args: [rightHand: {RightHand}]", rightHand);

            try
            {
                StopLookingForShot();

                RightHandedPlayer = rightHand;

                _ion3.SetGolferHand(rightHand);

                StartLookingForShot();

                _logger.LogDebug(_ionCamName + " player hand set to: " + (rightHand ? "Right Handed" : "Left Handed"));
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'SetGolferHand' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Forwards the game's launch values to the controller and stops looking for a ball.
        /// Outside simulation mode it also starts a fallback task. With the default delay of 200
        /// ms, if no result has set _resultsFired by then, an estimated shot built from these
        /// launch values is raised. A result that arrives after the delay is still handled by
        /// OnResultReady.
        /// </summary>
        public void ShotDetected(float launchDirection, float launchAngle, float ballSpeed)
        {
            _logger.LogTrace("ShotDetected called with the following args: [launchDirection: {LaunchDirection}, launchAngle: {LaunchAngle}, ballSpeed: {BallSpeed}]", launchDirection, launchAngle, ballSpeed);

            try
            {
                // _fsi is set only in Initialize; before that, this access throws and the catch
                // below logs it, skipping the rest.
                if (_fsi.UseIon3VideoPlayback)
                {
                    _fsi.IsWaitingForShotAllowed = false;
                }

                _lastLaunchDirection = launchDirection;
                _lastLaunchAngle = launchAngle;
                _lastBallSpeed = ballSpeed;
                // Cleared before the values are forwarded, so any result raised after this point
                // counts for this shot.
                _resultsFired = false;

                _ion3.ShotDetected(_lastLaunchDirection, _lastLaunchAngle, _lastBallSpeed);

                // Ends the polling loop and clears IsWaitingForShot until the next
                // StartLookingForShot.
                StopLookingForShot();

                if (!IsInSimulationMode)
                {
                    Task.Run(() =>
                    {
                        // The wait blocks a thread-pool thread for the whole delay.
                        Task.Delay(UpdateMessageFallbackDelay).Wait();

                        if (!_resultsFired)
                        {
                            _logger.LogDebug("No shot was detected... generating dummy data from the last detected shot");

                            var clubAnalysisResult = CalculateDummyData();
                            // The estimated message carries only spin and club fields; ball speed
                            // and launch values are left at their defaults.
                            ShotMessage shot = new ShotMessage()
                            {
                                Type = "shotUpdateData",
                                SystemObject = "ion3-dummy-data-generated",
                                BackSpin = (float)clubAnalysisResult.BackSpinRPM,
                                SideSpin = (float)clubAnalysisResult.SideSpinRPM,
                                ClubAngleFace = (float)clubAnalysisResult.ClubFacePostImpactAngleDeg,
                                ClubAnglePath = (float)clubAnalysisResult.ClubPathAngleDeg,
                                ClubHeadSpeed = (float)clubAnalysisResult.ClubHeadSpeedMPH
                            };

                            // Marks the shot as estimated. ShotCompleted then sends these spin
                            // values back to the controller, and SaveLastShot skips saving the
                            // camera frame buffer. With no result for this shot, this clears
                            // ShotCompleteFired, as OnResultReady does.
                            _dummyDataUsed = true;
                            ShotCompleteFired = false;
                            _lastDummyDataUsed = clubAnalysisResult;

                            // The source text marks this event as the ShotDetected backup, which
                            // tells it apart from results raised by OnResultReady.
                            OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(shot, true, false, "ion3 - ShotDetected Backup"));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while parsing the received shot data, waiting for the ion3 shot results, and conditionally generating dummy data. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Returns the path of the saved recording. The default path below is returned on a
        /// repeated call for the same result, or when saving throws.
        /// </summary>
        public string ShotCompleted(float totalDistance, float carryDistance, float distanceToPin, bool ballInHole, float apex, float curve, float flightTime)
        {
            _logger.LogTrace("ShotCompleted called with the following args: [totalDistance: {TotalDistance}, carryDistance: {CarryDistance}, distanceToPin: {DistanceToPin}, ballInHole: {BallInHole}, apex: {Apex}, curve: {Curve}, flightTime: {FlightTime}]", totalDistance, carryDistance, distanceToPin, ballInHole, apex, curve, flightTime);

            // Default path under the current directory. SendLastEIFFile sends a file only when
            // File.Exists finds it, so with no file at that path nothing is sent.
            string lastEif = Path.Combine(Directory.GetCurrentDirectory(), "fakeeiffilethatdoesnotexist.eif");

            // Only the first ShotCompleted per result sends distances and saves the recording.
            // OnResultReady, or the estimate in ShotDetected, clears ShotCompleteFired for the
            // next shot.
            if (!ShotCompleteFired)
            {
                ShotCompleteFired = true;

                try
                {
                    // Zero is passed for the four values between total distance and distance to
                    // pin.
                    _ion3.SendPostShotDistanceData(carryDistance, totalDistance, 0.0f, 0.0f, 0.0f, 0.0f, distanceToPin);
                    _ion3.SendAdditionalPostShotData(apex, curve, flightTime);

                    // Check you are not using the default result values
                    if (_dummyDataUsed)
                    {
                        // If the stored estimate has zero backspin, a new estimate is calculated
                        // from the last launch values and stored before its spin is sent.
                        if (_lastDummyDataUsed.BackSpinRPM == 0)
                        {
                            _logger.LogDebug("No backspin was found on the dummy data being used... recalculating");
                            _lastDummyDataUsed = CalculateDummyData();
                        }

                        _ion3.SendSpinValuesFromGame(_lastDummyDataUsed.BackSpinRPM, _lastDummyDataUsed.SideSpinRPM);
                    }

                    // The recording is saved and sent before ShotComplete is called on the
                    // controller.
                    lastEif = SaveLastShot();
                    _ion3.ShotComplete();
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while completing the shot data. Details: {@Exception}", ex.GetType(), ex);
                }
            }
            else
            {
                _logger.LogDebug("Additional " + _ionCamName + " ShotCompleted trigger caught.");
            }

            return lastEif;
        }

        /// <summary>
        /// The flag is set before the controller call, so it stays set even when the call returns
        /// false or throws. OnResultReady uses it to choose the putting branch.
        /// </summary>
        public bool IonPuttingMode(bool enable)
        {
            _logger.LogTrace("IonPuttingMode called with the following args: [enable: {Enable}]", enable);

            try
            {
                IsInIonPuttingMode = enable;

                return _ion3.SetPuttingMode(enable);
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'SetPuttingMode' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);

                return false;
            }
        }

        public void SetLEDState(bool on)
        {
            _logger.LogTrace("SetLEDState called with the following args: [on: {On}]", on);

            try
            {
                _ion3.SetLED(on);
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'SetLED' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Multiplies the controller's value by 12, so 0.25 from the controller becomes 3.0. On an
        /// exception it returns 0, which the polling loop cannot tell apart from a real zero
        /// offset.
        /// </summary>
        public float GetTargetLineOffset()
        {
            _logger.LogTrace("GetTargetLineOffset called");

            try
            {
                float inchesPerFoot = 12.0f;

                return _ion3.GetTargetLineOffset() * inchesPerFoot;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'GetTargetLineOffset' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);

                return 0.0f;
            }
        }

        /// <summary>
        /// Treats a launch with no usable ball data. It stores the launch values, marks the data as
        /// bad, and runs OnResultReady at once on this thread with an empty result. In the
        /// non-putting branch, that result's spin and club values are replaced by an estimate built
        /// from these values.
        /// </summary>
        public void TriggerEmptyData(float launchDirection, float launchAngle, float ballSpeed)
        {
            _logger.LogTrace("TriggerEmptyData called with the following args: [launchDirection: {LaunchDirection}, launchAngle: {LaunchAngle}, ballSpeed: {BallSpeed}]", launchDirection, launchAngle, ballSpeed);

            try
            {
                _lastLaunchDirection = launchDirection;
                _lastLaunchAngle = launchAngle;
                _lastBallSpeed = ballSpeed;
                _goodBallData = false;

                // In putting mode, the empty result's putting values are sent as they are, and
                // _goodBallData stays false until the next non-putting result.
                OnResultReady(new ClubAnalysisResult());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while triggering empty data. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Every shot update goes through here, so StartTrackingCalled is cleared before listeners
        /// run. An override must do the same and raise the event.
        /// </summary>
        public virtual void OnShotUpdateDataReceived(ReceivedShotDataEventArgs e)
        {
            StartTrackingCalled = false;
            ShotUpdateDataReceived?.Invoke(this, e);
        }

        public virtual void OnBallStatusChanged(BallStatusEventArgs e)
        {
            BallStatusChanged?.Invoke(this, e);
        }

        public virtual void OnHardwareExceptionThrown(HardwareExceptionThrownEventArgs e)
        {
            HardwareExceptionThrown?.Invoke(this, e);
        }

        public void SetDebuggingMode(bool enabled)
        {
            _debuggingMode = enabled;
        }

        /// <summary>
        /// Turns the controller's last error code into display text. Codes with no case give "Error
        /// code not found.", and a failing controller call gives "Error thrown".
        /// </summary>
        public string GetLastError()
        {
            _logger.LogTrace("GetLastError called");

            try
            {
                TorbeniaIonCamControllerErrorCode code = _ion3.GetLastErrorCode();

                string lastError;
                switch (code)
                {
                    case TorbeniaIonCamControllerErrorCode.NO_ERROR:
                        lastError = "No error reported";
                        break;
                    case TorbeniaIonCamControllerErrorCode.CAMERA_INIT_ERROR:
                        lastError = "Error initializing camera";
                        break;
                    case TorbeniaIonCamControllerErrorCode.NOT_INITIALIZED_ERROR:
                        lastError = "Camera not initialized";
                        break;
                    case TorbeniaIonCamControllerErrorCode.FRAMEBUFFER_NOT_ENABLED:
                        lastError = "Frame buffer is not enabled";
                        break;
                    case TorbeniaIonCamControllerErrorCode.MEASUREMENT_FAILED:
                        lastError = "Measurement failed";
                        break;
                    case TorbeniaIonCamControllerErrorCode.MISSING_CALIBRATION:
                        lastError = "Missing or corrupted callibration file";
                        break;
                    case TorbeniaIonCamControllerErrorCode.PUTTER_NOT_SUPPORTED:
                        lastError = "Putter used not supported / putting mode not supported";
                        break;
                    case TorbeniaIonCamControllerErrorCode.UNKNOWN_ERROR:
                        lastError = "Unknown error thrown";
                        break;
                    default:
                        lastError = "Error code not found.";
                        break;
                }

                return lastError;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'GetLastErrorCode' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);

                return "Error thrown";
            }
        }

        /// <summary>
        /// When an estimate was used, the frame buffer is not saved and only the default path is
        /// offered to SendLastEIFFile. In both other branches the buffer is saved and sent, whether
        /// or not a result is ready; debugging mode only adds a log line. If saving throws, the
        /// default path is returned.
        /// </summary>
        public string SaveLastShot()
        {
            _logger.LogTrace("SaveLastShot called");

            string lastEif = Path.Combine(Directory.GetCurrentDirectory(), "fakeeiffilethatdoesnotexist.eif");

            try
            {
                if (_dummyDataUsed)
                {
                    lastEif = Path.Combine(Directory.GetCurrentDirectory(), "fakeeiffilethatdoesnotexist.eif");
                    SendLastEIFFile(lastEif);
                }
                else if (_ion3.IsResultReady())
                {
                    lastEif = _ion3.SaveCameraFrameBufferToDisk();
                    SendLastEIFFile(lastEif);
                }
                else
                {
                    if (_debuggingMode)
                    {
                        _logger.LogDebug("Saving " + _ionCamName + " shot data as Debugging Mode.");
                    }

                    lastEif = _ion3.SaveCameraFrameBufferToDisk();
                    SendLastEIFFile(lastEif);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'SaveCameraFrameBufferToDisk' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return lastEif;
        }

        /// <summary>
        /// Maps the last club type to display text. UNKNOWN and any type with no case both give
        /// "Driver". Before any result, the field holds the enum's default value.
        /// </summary>
        public string GetLastClubUsed()
        {
            _logger.LogTrace("GetLastClubUsed called");

            string lastClubUsed;

            switch (_lastClubTypeUsed)
            {
                case GolfClubType.CLUB_PUTTER:
                    lastClubUsed = "Putter";
                    break;


                case GolfClubType.CLUB_2W:
                    lastClubUsed = "2 Wood";
                    break;
                case GolfClubType.CLUB_3W:
                    lastClubUsed = "3 Wood";
                    break;
                case GolfClubType.CLUB_4W:
                    lastClubUsed = "4 Wood";
                    break;
                case GolfClubType.CLUB_5W:
                    lastClubUsed = "5 Wood";
                    break;


                case GolfClubType.CLUB_1I:
                    lastClubUsed = "1 Iron";
                    break;
                case GolfClubType.CLUB_2I:
                    lastClubUsed = "2 Iron";
                    break;
                case GolfClubType.CLUB_3I:
                    lastClubUsed = "3 Iron";
                    break;
                case GolfClubType.CLUB_4I:
                    lastClubUsed = "4 Iron";
                    break;
                case GolfClubType.CLUB_5I:
                    lastClubUsed = "5 Iron";
                    break;
                case GolfClubType.CLUB_6I:
                    lastClubUsed = "6 Iron";
                    break;
                case GolfClubType.CLUB_7I:
                    lastClubUsed = "7 Iron";
                    break;
                case GolfClubType.CLUB_8I:
                    lastClubUsed = "8 Iron";
                    break;
                case GolfClubType.CLUB_9I:
                    lastClubUsed = "9 Iron";
                    break;


                case GolfClubType.CLUB_SW:
                    lastClubUsed = "Sand Wedge";
                    break;
                case GolfClubType.CLUB_LW:
                    lastClubUsed = "Lob Wedge";
                    break;
                case GolfClubType.CLUB_PI:
                    lastClubUsed = "Pitching Wedge";
                    break;


                case GolfClubType.UNKNOWN:
                    lastClubUsed = "Driver"; // Ion3 doesn't recognize Driver as a club; it uses "UNKNOWN"
                    break;

                default:
                    lastClubUsed = "Driver";
                    break;
            }

            return lastClubUsed;
        }

        public float GetSpinData(float launchAngle, float ballSpeed)
        {
            return 0.0f;
        }

        /// <summary>
        /// Returns an empty string when there is no wrapper; otherwise it returns the path the
        /// wrapper reports for the clearing file.
        /// </summary>
        public string CompileClearUIEIF()
        {
            _logger.LogTrace("CompileClearUIEIF called");

            string fp = "";

            // Write to the ion3 a new .eif to clear the UI jut to make sure nothing is still there when we close out.
            if (_ion3 != null)
            {
                fp = _ion3.SaveClearUIEIF();
            }

            return fp;
        }

        /// <summary>
        /// Unsubscribes before disposing, so the wrapper cannot call OnResultReady on a handler
        /// whose controller is gone.
        /// </summary>
        public void Dispose()
        {
            _logger.LogTrace("Dispose called");

            _ion3.ResultReady -= OnResultReady;
            _ion3.Dispose();
        }

        /// <summary>
        /// Has no try/catch. Initialize, Shutdown and StartLookingForShot catch what it throws, but
        /// StartLookingForSimShot does not.
        /// </summary>
        private void SetInGameStatus(bool status)
        {
            _logger.LogTrace("SetInGameStatus called with the following args: [status: {Status}]", status);

            _logger.LogDebug(string.Format("Setting {0} InGame status to: \"{1}\"", _ionCamName, status));
            _ion3.InGame(status);
        }

        /// <summary>
        /// Splits the path into folder, name and size for the system interface, which sends it as a
        /// SwingViewer transfer. A missing file is only logged.
        /// </summary>
        private void SendLastEIFFile(string fullPath)
        {
            _logger.LogTrace("SendLastEIFFile called with the following args: [fullPath: {FullPath}]", fullPath);

            if (File.Exists(fullPath))
            {
                string directoryName = Path.GetDirectoryName(fullPath);
                string fileName = Path.GetFileName(fullPath);
                long fileSize = new FileInfo(fullPath).Length;

                _logger.LogDebug("Sending last shot file from " + _ionCamName + ". Path: " + fullPath);

                _fsi.SendFile(directoryName, fileName, fileSize, FileTransferType.SwingViewer);
            }
            else
            {
                _logger.LogDebug(_ionCamName + " file failed, file does not exist: " + fullPath);
            }
        }

        /// <summary>
        /// Builds an estimate from the stored launch values only. Backspin comes from ball speed
        /// and launch angle, side spin from launch direction, and head speed, face and path from
        /// GetRandomClubData for the ball speed. The face angle fills both the pre-impact and
        /// post-impact fields.
        /// </summary>
        private ClubAnalysisResult CalculateDummyData()
        {
            _logger.LogTrace("CalculateDummyData called");

            ClubAnalysisResult backupResult = new ClubAnalysisResult();
            var clubData = CalculatedSpinAndClub.GetRandomClubData(_lastBallSpeed);

            backupResult.BackSpinRPM = CalculatedSpinAndClub.FindMostSuitableBackspinForBallSpeedAndLaunchAngle(_lastBallSpeed, _lastLaunchAngle);
            backupResult.SideSpinRPM = CalculatedSpinAndClub.GetRandomSideSpin(_lastLaunchDirection);
            backupResult.ClubHeadSpeedMPH = clubData.HeadSpeed;
            backupResult.ClubFacePreImpactAngleDeg = clubData.FaceAngle;
            backupResult.ClubFacePostImpactAngleDeg = clubData.FaceAngle;
            backupResult.ClubPathAngleDeg = clubData.PathAngle;

            return backupResult;
        }

        /// <summary>
        /// Runs on the thread the wrapper raises ResultReady on, or on the TriggerEmptyData
        /// caller's thread. It clears ShotCompleteFired so the next ShotCompleted is handled in
        /// full, and it sets _resultsFired so the ShotDetected fallback stays silent.
        /// </summary>
        private void OnResultReady(ClubAnalysisResult clubAnalysisResult)
        {
            _logger.LogTrace("OnResultReady called with the following args: [res: {@Res}]", clubAnalysisResult);

            try
            {
                ShotCompleteFired = false;
                IsWaitingForShot = false;

                if (IsInIonPuttingMode)
                {
                    _logger.LogDebug("A result is ready on the ion3 handler while in putting mode");

                    double ballDirection = clubAnalysisResult.Putting_BallDirectionAngleDeg;
                    double ballSpeed = clubAnalysisResult.Putting_BallSpeedMPH;

                    _lastClubTypeUsed = GolfClubType.CLUB_PUTTER;

                    // Putting results carry only ball speed, direction and a timestamp; all spin,
                    // velocity, frame and club fields are zero.
                    ShotMessage shot = new ShotMessage()
                    {
                        SystemObject = "ion3-ion-putting",
                        BallSpeed = (float)ballSpeed,
                        BallDirection = (float)ballDirection,
                        Timestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now),
                        LaunchAngle = 0.0f,
                        SpinAxis = 0.0f,
                        SpinRate = 0.0f,
                        BackSpin = 0.0f,
                        SideSpin = 0.0f,
                        VelocityX = 0.0f,
                        VelocityY = 0.0f,
                        VelocityZ = 0.0f,
                        TeeFrameX = 0.0f,
                        TeeFrameY = 0.0f,
                        ScreenFrameX = 0.0f,
                        ScreenFrameY = 0.0f,
                        ScreenCollisionX = 0.0f,
                        ScreenCollisionY = 0.0f,
                        ClubHeadSpeed = 0.0f,
                    };

                    OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(shot, false, true, "ion3 - Putting #1"));

                    _resultsFired = true;

                    // The same ShotMessage instance is changed and raised a second time. A
                    // listener that kept the first reference will see the new Type and
                    // SystemObject too.
                    shot.Type = "shotUpdateData";
                    shot.SystemObject = "ion3-ion-putting-2";

                    OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(shot, true, true, "ion3 - Putting #2"));
                    _resultsFired = true;

                    _logger.LogDebug(_ionCamName + " Putting Mode - shot triggered end.");
                }
                else
                {
                    _logger.LogDebug("A result is ready on the ion3 handler while not in putting mode");

                    ShotMessage shot = new ShotMessage()
                    {
                        Type = "shotUpdateData",
                        SystemObject = _ionCamName.ToLower() + "-shot",
                    };

                    // Starts as the controller's result and is replaced by an estimate in two
                    // cases: when TriggerEmptyData marked the data as bad, and when the backspin
                    // comes out as zero.
                    ClubAnalysisResult backupResult = clubAnalysisResult;

                    if (!_goodBallData)
                    {
                        _logger.LogDebug("Bad ball data is detected on the ion3 handler... generating dummy data");

                        _goodBallData = true;
                        backupResult = CalculateDummyData();
                        shot.SystemObject = _ionCamName.ToLower() + "-dummy-data";

                        _dummyDataUsed = true;
                        _lastDummyDataUsed = backupResult;
                    }

                    // The club type always comes from the controller's result, even when an
                    // estimate replaces the spin and club values.
                    _lastClubTypeUsed = clubAnalysisResult.ClubType;

                    shot.ClubUsed = GetLastClubUsed();
                    shot.BackSpin = (float)backupResult.BackSpinRPM;
                    shot.SideSpin = (float)backupResult.SideSpinRPM;
                    shot.ClubAngleFace = (float)backupResult.ClubFacePostImpactAngleDeg;
                    shot.ClubAnglePath = (float)backupResult.ClubPathAngleDeg;
                    shot.ClubHeadSpeed = (float)backupResult.ClubHeadSpeedMPH;

                    // The zero check runs on the value already copied into the message. So a zero
                    // from the controller, or from the first estimate, leads to one more estimate,
                    // marked with its own SystemObject.
                    if (shot.BackSpin == 0.0f)
                    {
                        _logger.LogDebug("The 'BackSpin' property is zero, which implies a bad message... generating dummy data");

                        backupResult = CalculateDummyData();
                        _dummyDataUsed = true;
                        _lastDummyDataUsed = backupResult;

                        shot.SystemObject = "ion3/2.5-dummy-data-catch";
                        shot.BackSpin = (float)backupResult.BackSpinRPM;
                        shot.SideSpin = (float)backupResult.SideSpinRPM;
                        shot.ClubAngleFace = (float)backupResult.ClubFacePostImpactAngleDeg;
                        shot.ClubAnglePath = (float)backupResult.ClubPathAngleDeg;
                        shot.ClubHeadSpeed = (float)backupResult.ClubHeadSpeedMPH;
                    }

                    OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(shot, true, true, _ionCamName.ToLower() + " - OnResultReady()"));

                    _resultsFired = true;
                }

                // Cleared so the next shot needs a fresh one-ball reading from the polling loop.
                AllowShots = false;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while retrieving and parsing the ion shot data. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Starts at most one background task. While _watchForBall is true, that task reads the
        /// controller's ball status back to back with no pause between reads, and raises
        /// BallStatusChanged when the status or the one-ball target line offset changes.
        /// </summary>
        private void WatchForBallStatusChange()
        {
            _logger.LogTrace("WatchForBallStatusChange called");

            try
            {
                if (!_watchingForBallStatusChanges)
                {
                    _watchingForBallStatusChanges = true;

                    _logger.LogDebug("The ion3 handler has started watching for ball status changes");

                    _logger.LogDebug("The ion3 handler has started watching for ball status changes");

                    Task.Run(() =>
                    {
                        _logger.LogDebug("Ball status change task started.");

                        // Reset at the start of each loop, so the first real reading normally
                        // differs from this value and is reported.
                        CurrentBallStatus = BallFindResult.PLACEHOLDER_FRESH;
                        LastTargetLineOffset = 0.0f;

                        if (_ion3 != null)
                        {
                            // If the camera is not ready, the task logs a warning and ends at
                            // once. The flag is cleared at the end, so a later start can try
                            // again.
                            if (IsCameraAvailable)
                            {
                                while (_watchForBall)
                                {
                                    bool ballStatusChanged = false;

                                    BallFindResult newBallStatus = _ion3.GetBallFindStatus();

                                    _logger.LogTrace("A ball status of {NewBallStatus} was detected from the ion3 controller", newBallStatus);

                                    if (CurrentBallStatus != newBallStatus)
                                    {
                                        ballStatusChanged = true;
                                    }

                                    CameraBallDetectionStatus cameraBallDetectionStatus;
                                    switch (newBallStatus)
                                    {
                                        // On a change to one ball, the offset is read once. While
                                        // one ball stays, the offset is read on every pass, and a
                                        // change in the rounded value also raises the event. For
                                        // example, 0.25 then 0.2500001 from the controller gives
                                        // 3.0 then about 3.000001 inches, which counts as a
                                        // change.
                                        case BallFindResult.ONE_BALL:
                                            if (ballStatusChanged)
                                            {
                                                LastTargetLineOffset = (float)Math.Round(GetTargetLineOffset(), 6, MidpointRounding.AwayFromZero);
                                            }
                                            else
                                            {
                                                float newTargetLineOffset = (float)Math.Round(GetTargetLineOffset(), 6, MidpointRounding.AwayFromZero);

                                                if (LastTargetLineOffset != newTargetLineOffset)
                                                {
                                                    _logger.LogDebug("A new target line offset of {CurrentTargetLineOffset} was detected from the ion3 handler", newTargetLineOffset);

                                                    LastTargetLineOffset = (float)Math.Round(GetTargetLineOffset(), 6, MidpointRounding.AwayFromZero);

                                                    ballStatusChanged = true;
                                                }
                                            }
                                            CurrentBallStatus = newBallStatus;
                                            cameraBallDetectionStatus = CameraBallDetectionStatus.OneBallDetected;
                                            // One ball is the only status that arms the handler
                                            // and allows shots. The other statuses clear IsArmed
                                            // but leave AllowShots as it was.
                                            IsArmed = true;
                                            AllowShots = true;
                                            break;
                                        case BallFindResult.MULTIPLE_BALLS:
                                            CurrentBallStatus = newBallStatus;
                                            cameraBallDetectionStatus = CameraBallDetectionStatus.MultipleBallsDetected;
                                            IsArmed = false;
                                            break;
                                        case BallFindResult.NO_BALL:
                                            CurrentBallStatus = newBallStatus;
                                            cameraBallDetectionStatus = CameraBallDetectionStatus.NotDetected;
                                            IsArmed = false;
                                            break;
                                        // Any other status, including the fresh placeholder, is
                                        // reported as not detected.
                                        default:
                                            CurrentBallStatus = newBallStatus;
                                            cameraBallDetectionStatus = CameraBallDetectionStatus.NotDetected;
                                            IsArmed = false;
                                            break;
                                    }

                                    if (ballStatusChanged)
                                    {
                                        _logger.LogDebug("A new ball status of {BallDetectionStatus} with a target line offset of {LastTargetLineOffset} was detected from the ion3 handler", cameraBallDetectionStatus, LastTargetLineOffset);

                                        // The event carries the current offset, which for statuses
                                        // other than one ball is the last one-ball value or the 0
                                        // set when the loop started.
                                        OnBallStatusChanged(new BallStatusEventArgs(cameraBallDetectionStatus, LastTargetLineOffset));
                                    }
                                    else
                                    {
                                        _logger.LogTrace("No ball status change was detected from the ion3 handler");
                                    }
                                }
                            }
                            else
                            {
                                _logger.LogWarning("The ion camera is not availabe on the ion3 handler while watching for ball status changes");
                            }
                        }
                        else
                        {
                            _logger.LogWarning("The ion3 controller was not found while watching for ball status changes");
                        }

                        _logger.LogDebug("The ion3 handler has stopped watching for ball status changes");
                        // Cleared when the loop exits, also when a controller read throws, so a
                        // later StartLookingForShot can start a new loop. A loop that is still
                        // exiting may cause a new start request to be skipped.
                        _watchingForBallStatusChanges = false;
                    }).ContinueWith(t => _watchingForBallStatusChanges = false, TaskContinuationOptions.OnlyOnFaulted);
                }
                else
                {
                    _logger.LogDebug("The ion3 handler is already watching for ball status changes");
                }
            }
            catch (Exception ex)
            {
                // Only errors while starting the task land here; errors inside the loop fault the
                // task, and its continuation clears the flag instead.
                _logger.LogError("A(n) {ExceptionType} was caught while the ion3 handler was watching for ball status changes. Details: {@Exception}", ex.GetType(), ex);

                _watchForBall = false;
                _watchingForBallStatusChanges = false;
            }
        }
    }
}
