using TortaNex.Messaging.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace TortaNex.Tracking.Shot
{
    /// <summary>
    /// A class to communicate with the linescan dll
    /// </summary>
    internal class LinescanHandler
    {
        /// <summary>
        /// Wraps the linescan camera library. It runs a polling loop that waits for a shot, then
        /// builds a ShotMessage and forwards it to listeners and to the swing handler.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// These keep the last shot's values, and the same values are handed to the swing handler.
        /// </summary>
        private float _lastLaunchAngle = 0;

        private float _lastBallSpeed = 0;

        private float _lastBallDirection = 0;

        private bool _shutdownRequested = false;

        /// <summary>
        /// Nothing here sets this to true, so Shutdown only defers when other code sets it.
        /// </summary>
        private bool _isInitializing = false;

        /// <summary>
        /// Set only on the first Initialize call. Later calls keep the first instance.
        /// </summary>
        private IFullSystemInterface _fsi;

        private ShotMessage _shotMessage;

        private ISwingHandler _ion;

        public event EventHandler<ReceivedShotDataEventArgs> ShotDataReceived;

        public bool IsInitialized { get; private set; }

        public bool IsWaitingForShot { get; private set; }

        public bool StopWaitingForShotAfterShot { get; set; } = true;

        public bool IsInSimulationMode { get; set; }

        public LinescanHandler(ILogger<LinescanHandler> logger)
        {
            _logger = logger;

            IsInitialized = false;
            IsWaitingForShot = false;
            StopWaitingForShotAfterShot = true;
        }

        /// <summary>
        /// Returns true if the cameras are already up or start now. If a shutdown arrived during
        /// initialization, it returns false and shuts the cameras down.
        /// </summary>
        public bool Initialize(IFullSystemInterface fsi, LinescanWrapper.SPORTS sport = LinescanWrapper.SPORTS.SPORT_GOLF)
        {
            _logger.LogTrace("Initialize called");

            bool ret = false;

            if (_fsi == null)
            {
                _fsi = fsi;
            }

            try
            {
                if (IsInitialized)
                {
                    _logger.LogDebug("The linescan handler has already been initialized");
                    ret = true;
                }
                else
                {
                    // A shutdown requested from here on is deferred until the cameras are up. An
                    // exception here leaves IsInitialized unchanged, and ret stays false.
                    _isInitializing = true;
                    IsInitialized = LinescanWrapper.InitializeCameras(LinescanWrapper.TRACK_MODES.TM_NORMAL, sport);

                    if (!IsInitialized)
                    {
                        _logger.LogError("An error occurred while initializing the linescan cameras");
                        ret = false;
                    }
                    else
                    {
                        ret = true;
                    }
                }
            }
            catch(Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'InitializeCameras' on the linescan controller . Details: {@Exception}", e.GetType(), e);
            }
            finally
            {
                // The deferred shutdown is handled in finally so it runs even when initialization
                // threw.
                _isInitializing = false;

                // Was shutdown called while initializing?
                if (_shutdownRequested)
                {
                    ret = false;
                    _shutdownRequested = false;

                    _logger.LogWarning("A shutdown was requested while initializing the linescan handler. Triggering shutdown of the linescan system");
                    _logger.LogDebug("Linescan shutdown requested during initialization. Failing initialization and shutting down DSP connection.");

                    this.Shutdown();
                }
            }

            return ret;
        }

        /// <summary>
        /// While initialization is running, the request is only recorded and true is returned;
        /// Initialize performs it afterwards. Otherwise it returns false when there is nothing to
        /// stop or when stopping throws.
        /// </summary>
        public bool Shutdown()
        {
            _logger.LogTrace("Shutdown called");

            // Store our request off so we can handle this
            if (_isInitializing)
            {
                _shutdownRequested = true;
                return true;
            }

            try
            {
                // Make sure we are initialized first
                if (IsInitialized)
                {
                    // Stop recognizing events and close all the cameras
                    LinescanWrapper.StopCameras();

                    // We are no longer initialized
                    IsInitialized = false;

                    // We cannot be wating for a shot
                    IsWaitingForShot = false;

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'StopCameras' on the linescan controller. Details: {@Exception}", e.GetType(), e);
                return false;
            }
        }

        /// <summary>
        /// The buffer is cleared and the cameras restarted before the init check, so both calls
        /// happen even when the method then returns false.
        /// </summary>
        public bool StartWaitingForShot()
        {
            _logger.LogTrace("StartWaitingForShot called");

            try
            {
                // A shot must not have just happened
                // Call the ClearBuffer fnction of the dll. This will throw away any data from the last event waiting to be collected
                LinescanWrapper.ClearBuffer();

                // Start up the cameras
                LinescanWrapper.RestartCameras();

                // To store the event boolean
                uint rs = 0;

                // Make sure the linescan system is init'd before we do anything with it
                if (IsInitialized)
                {
                    // If we are in simulation mode we need to have a separate piece of code that triggers the shot. The launch monitor still has valid code to use however
                    if (IsInSimulationMode)
                    {
                        // In simulation mode, one queued message is replayed instead of polling.
                        // This path does not set IsWaitingForShot, and it hands off to the camera
                        // only when one is set.
                        Task.Run(() =>
                        {
                            ShotMessage msg = _fsi.PullNextMessageInShotQueue();

                            this.OnShotDataReceived(new ReceivedShotDataEventArgs(msg, false, false, "linescan - SimModeTrigger"));

                            // Trigger the handoff to Ion at this point
                            _ion?.ShotDetected(msg.BallDirection, msg.LaunchAngle, msg.BallSpeed);
                        });

                        // Returns at once. The replay runs in the background.
                        return true;
                    }
                    else
                    {
                        // Make sure we are not already waiting for a shot
                        if (!IsWaitingForShot)
                        {
                            // Set before the task starts so a second call returns false instead of
                            // starting a second loop.
                            IsWaitingForShot = true;

                            // Busy-polls with no delay until a shot arrives or StopWaitingForShot
                            // clears the flag from another thread.
                            Task.Run(() =>
                            {
                                while (IsWaitingForShot)
                                {
                                    // Notify the system to stop waiting if the linescan system is no longer initialized
                                    if (LogIfNotInitialized("StartWaitingForShot()"))
                                    {
                                        // Asks the system to stop waiting, but the loop itself
                                        // exits only once the flag is cleared.
                                        _fsi.StopWaitForShot(true);
                                    }

                                    // Request to check if an event happened
                                    rs = LinescanWrapper.CheckForEvent();

                                    // The shot is detected so grab the data
                                    if (rs == 1)
                                    {
                                        // On success this clears the flag itself. When the shot is
                                        // rejected it schedules a restart, and the assignment
                                        // below also ends this loop.
                                        GetLastEventData();

                                        // Break out of this loop
                                        IsWaitingForShot = false;
                                    }
                                }
                            });

                            // True means a loop was started, not that a shot was seen.
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("The linescan controller is not initialized and a request to start waiting for a shot was made");
                    _logger.LogDebug("Linescan system not initialized");
                    return false;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while starting to wait for a shot. Details: {@Exception}", e.GetType(), e);
            }

            return false;
        }

        public void StopWaitingForShot()
        {
            _logger.LogTrace("StopWaitingForShot called");

            // Stop waiting for a shot event
            IsWaitingForShot = false;
        }

        public void SetIonHandler(ISwingHandler cam)
        {
            _logger.LogTrace("SetIonHandler called");

            _ion = cam;
        }

        /// <summary>
        /// Logs and returns true when not initialized. The argument is unused.
        /// </summary>
        private bool LogIfNotInitialized(string callingSource)
        {
            if (!this.IsInitialized)
            {
                _logger.LogError("The linescan handler is not initialized");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the last shot data from the linescan dll
        /// </summary>
        private void GetLastEventData()
        {
            _logger.LogTrace("GetLastEventData called");

            try
            {
                bool trigger = false;
                // When not initialized, trigger stays false, so the shot is dropped and a restart
                // is scheduled.
                if (!LogIfNotInitialized("GetLastEventData()"))
                {
                    // Does the current settings dictate that the ion camera needs to have armed the shot?
                    if (_fsi.TortaNexSettings.RequireIonArmedLinescan && _fsi.IsGolfGameConnected)
                    {
                        // Only when this setting is on and a game is connected does the swing
                        // handler gate the shot. _ion must be set by then.
                        _logger.LogDebug("A game client is connected and the current settings require the ion handler to be armed and to allow for shots. The ion handler AllowShots property is {AllowShots}", _ion.AllowShots);
                        // Do not trigger the event unless ion wants us to
                        trigger = _ion.AllowShots;
                    }
                    // Otherwise just trigger the shot without worry
                    else
                    {
                        trigger = true;
                    }
                }

                // Do we trigger for ion?
                if (trigger)
                {
                    // The tracking width is used to scale the X coordinates; the Y coordinates are
                    // converted without it.
                    float trackingWidth = (float)_fsi.TrackingConfiguration.TrackingWidth;

                    _shotMessage = new ShotMessage
                    {
                        SystemObject = "linescan-data",
                        TrackingUsed = "linescan-data"
                    };

                    // Get the Ball Velocity Data
                    var velRs = LinescanWrapper.GetVelocityVector();

                    // Linescan sends in meters/second
                    _shotMessage.VelocityX = MathHelper.CalcLinescanVelocityValue(velRs.X);
                    // Each axis goes through the same conversion helper.
                    _shotMessage.VelocityY = MathHelper.CalcLinescanVelocityValue(velRs.Y);
                    _shotMessage.VelocityZ = MathHelper.CalcLinescanVelocityValue(velRs.Z);

                    // Get the Tee Position Data
                    LinescanWrapper.Coords3D teePos = LinescanWrapper.GetP1Position();
                    _shotMessage.TeeFrameX = MathHelper.CalcLinescanTrackValue(teePos.X, true, trackingWidth);
                    _shotMessage.TeeFrameY = MathHelper.CalcLinescanTrackValue(teePos.Y, false);

                    // Get Screen Position Data
                    LinescanWrapper.Coords3D screenPos = LinescanWrapper.GetP2Position();
                    _shotMessage.ScreenFrameX = MathHelper.CalcLinescanTrackValue(screenPos.X, true, trackingWidth);
                    _shotMessage.ScreenFrameY = MathHelper.CalcLinescanTrackValue(screenPos.Y, false);

                    // Get Screen Collision Position Data
                    LinescanWrapper.Coords3D screenCollPos = LinescanWrapper.GetScreenPosition();
                    _shotMessage.ScreenCollisionX = MathHelper.CalcLinescanTrackValue(screenCollPos.X, true, trackingWidth);
                    _shotMessage.ScreenCollisionY = MathHelper.CalcLinescanTrackValue(screenCollPos.Y, false);

                    // Get Spin Data
                    _shotMessage.SideSpin = LinescanWrapper.GetSideSpin();
                    _shotMessage.BackSpin = LinescanWrapper.GetBackSpin();

                    // Calculated Ball Flight data
                    _shotMessage.LaunchAngle = (float)MathHelper.GetLaunchAngle(_shotMessage.VelocityX, _shotMessage.VelocityY, _shotMessage.VelocityZ, _shotMessage.ScreenCollisionY);
                    // The launch angle uses the velocities plus the screen collision height, while
                    // the direction is derived from the screen collision X and the tracking setup.
                    _shotMessage.BallSpeed = (float)MathHelper.GetBallSpeed(_shotMessage.VelocityX, _shotMessage.VelocityY, _shotMessage.VelocityZ);
                    _shotMessage.BallDirection = (float)MathHelper.GetBallDirection(_shotMessage.ScreenCollisionX, _fsi.TrackingConfiguration.TeeToScreen, _fsi.TrackingConfiguration.TrackingWidth, _fsi.CurrentCamLineOffset, true); // Uses calculated line offset

                    // Store off the klatest data we received off for telemetry if we need it
                    _lastLaunchAngle = _shotMessage.LaunchAngle;
                    _lastBallSpeed = _shotMessage.BallSpeed;
                    _lastBallDirection = _shotMessage.BallDirection;

                    // Update the IFSCore to have the new shot message
                    OnShotDataReceived(new ReceivedShotDataEventArgs(_shotMessage, false, false, "linescan - GetLastEventData()"));

                    // Listeners get the shot first. The swing handler is notified after, and only
                    // when one is set.
                    if (_ion != null)
                    {
                        // Trigger the ion handler so it can notify camera
                        if (_ion.IsCameraAvailable)
                        {
                            _logger.LogDebug("The ion handler is reporting the camera(s) as available. Triggering a detected shot on the ion handler based on the last received shot");
                            _ion.ShotDetected(_lastBallDirection, _lastLaunchAngle, _lastBallSpeed);
                        }
                        else
                        {
                            _logger.LogDebug("The ion handler is reporting the camera(s) as not available. Triggering empty data on the ion handler");
                            _ion.TriggerEmptyData(_lastBallDirection, _lastLaunchAngle, _lastBallSpeed);
                        }
                    }

                    // Now that we have triggered the shot data, we no longer need to wait for a shot
                    this.StopWaitingForShot();
                }
                else
                {
                    // _ion.IsArmed is read here, so this logging throws when no swing handler is
                    // set; the catch below then swallows it and the restart is skipped.
                    _logger.LogDebug(string.Format("Failed to trigger shot data. Trigger Status: {0}, Golf Game Connected: {1}, ion Armed: {2}", _fsi.TortaNexSettings.RequireIonArmedLinescan, _fsi.IsGolfGameConnected, _ion.IsArmed));

                    // After a 100 ms pause, waiting is re-armed, so a rejected shot does not leave
                    // the system idle.
                    Task.Run(() =>
                    {
                        Task.Delay(100).Wait();

                        this.StopWaitingForShot();
                        this.StartWaitingForShot();
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while retrieving and parsing linescan shot data. Details: {@Exception}", e.GetType(), e);
            }
        }

        /// <summary>
        /// Handlers run on the polling task's thread, not the caller's.
        /// </summary>
        public virtual void OnShotDataReceived(ReceivedShotDataEventArgs e)
        {
            ShotDataReceived?.Invoke(this, e);
        }
    }
}
