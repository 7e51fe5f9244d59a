/*
 * Drives a native ball tracker and turns its callbacks into shot events. Initialize opens the
 * native side, and StartWaitingForShot registers two callbacks built from delegates held in
 * fields. The native side then calls OnBallCallback with a reading and OnBounceBackCallback with a
 * rebound; each copies a native struct out of an unmanaged buffer and passes it on. Ball data is
 * checked against the settings, turned into a ShotMessage, raised through ShotDataReceived and
 * handed to the swing handler's camera when one is available; otherwise the bounce-back later
 * republishes the same message as an update. Initialize has to run before the other calls, because
 * _fsi is read by the callbacks and by log flushing.
 */
using TortaNex.Messaging.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;

using static TortaNex.Tracking.Shot.ValnoLorWrapper;

namespace TortaNex.Tracking.Shot
{
    internal class ValnolorHandler : IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Raised once for an accepted ball reading, and again with the same stored message when
        /// bounce-back data is used.
        /// </summary>
        public event EventHandler<ReceivedShotDataEventArgs> ShotDataReceived;
        /// <summary>
        /// Assigned only while null, so a later Initialize call with a different instance keeps the
        /// first one.
        /// </summary>
        private IFullSystemInterface _fsi;
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Held in fields so the delegates stay reachable while the native side holds the function
        /// pointers taken from them.
        /// </summary>
        private Callback_Void _lfbBallCallbackDelegate;
        private Callback_Void_Int32 _lfbBounceBackCallbackDelegate;
        /// <summary>
        /// Built by OnBallDataAvailable and then edited in place by OnBounceBackDataAvailable, so
        /// it is null until the first accepted shot.
        /// </summary>
        private ShotMessage _sm;
        private ISwingHandler _ion;
        private float _lastLaunchAngle;
        private float _lastBallSpeed;
        private float _lastBallDirection;
        /// <summary>
        /// Each callback runs its body only while its own flag is true, then toggles that flag and
        /// sets the other one to true. Two ball callbacks in a row with no bounce-back between them
        /// process the first one (true to false) and skip the second (false to true).
        /// </summary>
        private bool _allowBallCallback = true;
        private bool _allowBouncebackCallback = true;
        public bool StopWaitingForShotAfterShot { get; set; } = true;
        /// <summary>
        /// Set true only when the native look call returns 1, and cleared by Stop, Shutdown and by
        /// ball data.
        /// </summary>
        public bool IsWaitingForShot { get; private set; } = false;
        /// <summary>
        /// While true, both ball data and bounce-back data are logged or dropped and never
        /// published.
        /// </summary>
        public bool IsInIonPuttingMode { get; set; } = false;
        private readonly int _maxReconnectAttempts = 5;
        private int _currentConnectionAttempt = 0;
        /// <summary>
        /// Decides whether a bounce-back republishes the last shot. TriggerIonCamera sets it true
        /// when there is no camera, and SetIonHandler or an available camera sets it back to false.
        /// </summary>
        public bool UseBouncebackData { get; private set; }

        /// <summary>
        /// Both delegates are created once here, so every StartWaitingForShot passes pointers to
        /// the same instances.
        /// </summary>
        public ValnolorHandler(ILogger<ValnolorHandler> logger)
        {
            _logger = logger;
            _lfbBallCallbackDelegate = new Callback_Void(OnBallCallback);
            _lfbBounceBackCallbackDelegate = new Callback_Void_Int32(OnBounceBackCallback);
            IsWaitingForShot = false;
            StopWaitingForShotAfterShot = true;
        }

        /// <summary>
        /// Returns true straight away if already initialized. An exception from the native call,
        /// such as the DLL failing to load, is logged and turns into a false return.
        /// </summary>
        public bool Initialize(IFullSystemInterface fsi)
        {
            _logger.LogTrace("Initialize called");
            if (IsInitialized)
            {
                _logger.LogDebug("Initialize the valnolor handler has already been initialized.");
                return true;
            }

            if (_fsi == null)
            {
                _fsi = fsi;
            }

            var retVal = false;
            try
            {
                // Only a return of 1 from torbenia_init counts as success.
                var result = torbenia_init();

                if (result != 1)
                {
                    // Fetches the native error text to log alongside the status code.
                    var errorDetails = GetLastDLLError(result);
                    _logger.LogError("An error occurred when initializing the valnolor handler. The response received is: {Response}. Error details: {Error}", result, errorDetails);
                }
                else
                {
                    IsInitialized = true;
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_init' on the valnolor handler. Details: {@Exception}", ex.GetType(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Returns false when not initialized or when a step throws, and in that case IsInitialized
        /// stays true.
        /// </summary>
        public bool Shutdown()
        {
            _logger.LogTrace("Shutdown called");
            if (!IsInitialized)
            {
                return false;
            }

            if (IsInitialized)
            {
                try
                {
                    // Logs are pulled while the native session is still open, before
                    // torbenia_close.
                    FlushDspLogs();
                    torbenia_stop_looking();
                    torbenia_close();

                    IsInitialized = false;
                    IsWaitingForShot = false;
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while either flushing the dsp logs, calling 'torbenia_stop_looking' on the valnolor handler, or calling 'torbenia_close' on the valnolor handler. Details: {@Exception}", ex.GetType(), ex);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns 1 when the callbacks are registered. It returns 0 when already waiting, when not
        /// initialized, or when an exception occurs, and any other native status code is passed
        /// back unchanged.
        /// </summary>
        public int StartWaitingForShot()
        {
            _logger.LogTrace("StartWaitingForShot called");
            try
            {
                var result = 0;

                if (!IsWaitingForShot)
                {
                    if (IsInitialized)
                    {
                        FlushDspLogs();
                        // Both gates are reset so that the first callback of this wait is
                        // processed whatever state the last shot left them in.
                        _allowBallCallback = true;
                        _allowBouncebackCallback = true;

                        // These pointers stay valid only while the field delegates are referenced,
                        // which Dispose ends.
                        var ballCallback = Marshal.GetFunctionPointerForDelegate(_lfbBallCallbackDelegate);
                        var bounceBackCallback = Marshal.GetFunctionPointerForDelegate(_lfbBounceBackCallbackDelegate);
                        result = torbenia_look_for_ball_wcb(ballCallback, bounceBackCallback);

                        if (result != 1)
                        {
                            var errorDetails = GetLastDLLError(result);
                            _logger.LogError("An error occurred when calling 'torbenia_look_for_ball_wcb' on the valnolor handler. The response received is: {Response}. Error details: {Error}", result, errorDetails);
                        }
                        else
                        {
                            IsWaitingForShot = true;
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("A request to start waiting for a shot was made when the valnolor handler is already waiting for a shot.");
                }

                //0 = Fail we are not initialized or already looking.
                //1 = Success
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while starting to wait for a shot. Details: {@Exception}", ex.GetType(), ex);
                return 0;
            }
        }

        /// <summary>
        /// IsWaitingForShot is cleared even when the native side was never initialized.
        /// </summary>
        public int StopWaitingForShot()
        {
            _logger.LogTrace("StopWaitingForShot called");
            try
            {
                if (IsInitialized)
                {
                    torbenia_stop_looking();
                }

                IsWaitingForShot = false;

                //0 = Success
                //2 = Failed with an exception
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_stop_looking' on the valnolor handler. Details: {@Exception}", ex.GetType(), ex);
                return 2;
            }
        }

        /// <summary>
        /// A null handler is accepted, and TriggerIonCamera then switches to bounce-back data.
        /// </summary>
        public void SetIonHandler(ISwingHandler cam)
        {
            _logger.LogTrace("SetIonHandler called");
            UseBouncebackData = false;
            _ion = cam;
        }

        /// <summary>
        /// If _fsi is still null, the settings access throws inside the try and is only logged.
        /// </summary>
        public void FlushDspLogs()
        {
            _logger.LogTrace("FlushDspLogs called");
            try
            {
                if (_fsi.TortaNexSettings.SaveDspAdvancedLogs)
                {
                    torbenia_get_logs();
                }
                else
                {
                    _logger.LogWarning("The SaveDspAdvancedLogs setting disabled... Skipping the call 'torbenia_get_logs' on the valnolor handler");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_get_logs' on the valnolor handler. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Shutdown runs before the delegate references are dropped, so the native side stops
        /// looking while the callback targets still exist.
        /// </summary>
        public void Dispose()
        {
            _logger.LogTrace("Dispose called");
            Shutdown();
            _fsi = null;
            _ion = null;
            _lfbBallCallbackDelegate = null;
            _lfbBounceBackCallbackDelegate = null;
        }

        private void AttemptReconnection(bool waitingForShot)
        {
            _logger.LogTrace("AttemptReconection called with the following args: [waitingForShot: {WaitingForShot}]", waitingForShot);
            _currentConnectionAttempt++;
            if (_currentConnectionAttempt <= _maxReconnectAttempts)
            {
                Task.Run(() =>
                {
                    Shutdown();
                    Task.Delay(1000).Wait();
                    if (Initialize(_fsi))
                    {
                        _logger.LogDebug("Shutting down and initializing the valnolor handler succeeded. Resetting connection attempts");
                        _currentConnectionAttempt = 0;
                    }
                    else
                    {
                        _logger.LogWarning("An attempt to initialize after shutting down the valnolor handler failed. Attempting reconnection again");
                        AttemptReconnection(waitingForShot);
                    }
                });
            }
            else
            {
                _logger.LogWarning("The max connection attempts was reached while attempting to shutdown and re-initialize the valnolor handler. Forcing a full reconnection of the system");
                _fsi.ForceFullReconnectionOfSystem("DSP");
            }
        }

        /// <summary>
        /// Invoked by the native side through the registered pointer. The trigger timestamp is
        /// written on every call, even when the reading itself is skipped by the gate.
        /// </summary>
        private void OnBallCallback()
        {
            _logger.LogTrace("OnBallCallback called");
            try
            {
                var currentTimestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
                _logger.LogDebug($"DSP trigger received at timestamp: {currentTimestamp}");
                _fsi.DSPTriggerStartTimestamp = currentTimestamp;
                _allowBouncebackCallback = true;

                if (_allowBallCallback)
                {
                    var t = typeof(TORBENIA_BALL_INFO);
                    // The unmanaged buffer is sized from the marshalled struct layout, so the pack
                    // setting in TORBENIA_BALL_INFO has to match the native struct.
                    var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(t));

                    // The status code is discarded, and the buffer is read whatever it holds.
                    _ = torbenia_get_ball_info(ptr);
                    var ballInfo = (TORBENIA_BALL_INFO)Marshal.PtrToStructure(ptr, t);
                    // PtrToStructure has already copied the bytes into the managed struct, so the
                    // buffer can be freed before the data is used.
                    Marshal.FreeHGlobal(ptr);

                    var ballData = new ValnoLorBallData(ballInfo);
                    OnBallDataAvailable(ballData);
                }

                _allowBallCallback = !_allowBallCallback;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while retrieving ball data. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// The integer argument is only logged.
        /// </summary>
        private void OnBounceBackCallback(int unused)
        {
            _logger.LogTrace("OnBounceBackCallback called with the following args: [unused: {Unused}]", unused);
            try
            {
                // Reopens the ball gate so that the next shot's reading is processed.
                _allowBallCallback = true;

                if (_allowBouncebackCallback)
                {
                    var t = typeof(TORBENIA_BB_INFO);
                    var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(t));

                    _ = torbenia_get_bounce_back_info(ptr);
                    var bbInfo = (TORBENIA_BB_INFO)Marshal.PtrToStructure(ptr, t);
                    Marshal.FreeHGlobal(ptr);

                    var bounceBackData = new ValnoLorBounceBackData(bbInfo);
                    OnBounceBackDataAvailable(bounceBackData);
                }

                _allowBouncebackCallback = !_allowBouncebackCallback;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while retrieving ball bounceback info. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private string GetLastDLLError(int code)
        {
            _logger.LogTrace("GetLastDLLError called with the following args: [code: {Code}]", code);
            try
            {
                return Marshal.PtrToStringAnsi(torbenia_get_last_error());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_get_last_error' on the valnolor handler. Details: {@Exception}", ex.GetType(), ex);
                return "";
            }
        }

        /// <summary>
        /// A shot is gated on the swing handler only when RequireIonArmedTracks is set and a game
        /// is connected. For example, with the setting on and no game connected, the shot is
        /// accepted.
        /// </summary>
        private void OnBallDataAvailable(IBallData ballData)
        {
            _logger.LogTrace("OnBallDataAvailable called with the following args: [ballData: {@BallData}]", ballData);
            _logger.LogDebug("DSP shot data triggered");

            try
            {
                var shotAllowed = false;
                if (_fsi.TortaNexSettings.RequireIonArmedTracks && _fsi.IsGolfGameConnected)
                {
                    _logger.LogDebug("A game client is connected and the current settings require the ion handler to be armed and to allow shots. The ion handler AllowShots property is {AllowShots}", _ion.AllowShots);
                    shotAllowed = _ion.AllowShots;
                }
                else
                {
                    shotAllowed = true;
                }

                if (shotAllowed)
                {
                    if (!IsInIonPuttingMode)
                    {
                        // Only the managed flag is cleared here; the native side is not told to
                        // stop looking.
                        IsWaitingForShot = false;

                        // Launch angle uses the screen collision height as well as the three
                        // velocities, while direction comes from the screen collision X and the
                        // tracking geometry.
                        _lastLaunchAngle = (float)MathHelper.GetLaunchAngle(ballData.VelocityX, ballData.VelocityY, ballData.VelocityZ, ballData.ScreenCollisionY);
                        _lastBallSpeed = (float)MathHelper.GetBallSpeed(ballData.VelocityX, ballData.VelocityY, ballData.VelocityZ);
                        _lastBallDirection = (float)MathHelper.GetBallDirection(ballData.ScreenCollisionX, _fsi.TrackingConfiguration.TeeToScreen, _fsi.TrackingConfiguration.TrackingWidth, _fsi.CurrentCamLineOffset, true);
                        _logger.LogDebug($"Current Values Used (TrackingHandler): Ball Direction: {_lastBallDirection} CamOffset: {_fsi.CurrentCamLineOffset}");

                        // Spin axis and side spin start at zero, and spin rate is filled in just
                        // below.
                        _sm = new ShotMessage()
                        {
                            TrackingUsed = "dsp2-shot",
                            SystemObject = "dsp2-shot",
                            VelocityX = (float)ballData.VelocityX,
                            VelocityY = (float)ballData.VelocityY,
                            VelocityZ = (float)ballData.VelocityZ,
                            TeeFrameX = (float)ballData.TeeFrameX,
                            TeeFrameY = (float)ballData.TeeFrameY,
                            ScreenFrameX = (float)ballData.ScreenFrameX,
                            ScreenFrameY = (float)ballData.ScreenFrameY,
                            ScreenCollisionX = (float)ballData.ScreenCollisionX,
                            ScreenCollisionY = (float)ballData.ScreenCollisionY,
                            SpinAxis = 0,
                            SideSpin = 0,

                            BallDirection = _lastBallDirection,
                            LaunchAngle = _lastLaunchAngle,
                            BallSpeed = _lastBallSpeed
                        };

                        // With no camera handler set there is no spin, and TriggerIonCamera below
                        // switches to the bounce-back.
                        _sm.SpinRate = _ion?.GetSpinData(_sm.LaunchAngle, _sm.BallSpeed) ?? 0f;
                        // The event is raised before the camera is triggered, with both flags
                        // false for a first reading.
                        OnShotDataReceived(new ReceivedShotDataEventArgs(_sm, false, false, "dsp2 - OnShotDataReceived()"));

                        TriggerIonCamera(_lastBallDirection, _lastLaunchAngle, _lastBallSpeed);
                    }
                    else
                    {
                        _logger.LogWarning("Ball data was received, but ion handler is in putting mode");
                    }
                }
                else
                {
                    _logger.LogDebug("Ball data was received, but a game client isn't currently connected and/or the ion handler isn't allowing shots");

                    // A rejected shot re-arms the sensor after 100 ms, off the native callback
                    // thread, so the next swing is still seen. The reading has ended this wait,
                    // as for an accepted shot.
                    IsWaitingForShot = false;
                    Task.Run(() =>
                    {
                        Task.Delay(100).Wait();
                        // Only 1 counts as success, and 0 covers both not initialized and already
                        // waiting.
                        var result = StartWaitingForShot();
                        if (result == 1)
                        {
                            // all good
                        }
                        else if (result == 0)
                        {
                            _logger.LogError("The valnolor handler is not initialized or already waiting for a shot");
                        }
                        else if (result == 2)
                        {
                            _logger.LogError("The valnolor handler is not initialized");
                        }
                        else
                        {
                            _logger.LogError("A request to start waiting for a shot on the valnolor handler returned an abnormal result. Details: {Result}", result);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while parsing ball data. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// With a camera available, UseBouncebackData becomes false and ShotDetected is called.
        /// With no handler, or no camera, the flag becomes true and the bounce-back is used
        /// instead. If the flag was already true and there is no camera, nothing changes.
        /// </summary>
        private void TriggerIonCamera(float lastBallDirection, float lastLaunchAngle, float lastBallSpeed)
        {
            _logger.LogTrace("TriggerIonCamera called with the following args: [lastBallDirection: {LastBallDirection}, lastLaunchAngle: {LastLaunchAngle}, lastBallSpeed: {LastBallSpeed}]", lastBallDirection, lastLaunchAngle, lastBallSpeed);
            if (_ion != null && _ion.IsCameraAvailable == true)
            {
                UseBouncebackData = false;
            }

            if (!UseBouncebackData)
            {
                if (_ion != null)
                {
                    if (_ion.IsCameraAvailable == true)
                    {
                        _ion.ShotDetected(lastBallDirection, lastLaunchAngle, lastBallSpeed);
                    }
                    else
                    {
                        UseBouncebackData = true;
                    }
                }
                else
                {
                    UseBouncebackData = true;
                }
            }
        }

        /// <summary>
        /// The bounce-back values are only logged. When the flag is set, the stored message is
        /// republished as an update with a fixed BackSpin and zero side spin. When it is not set,
        /// it is turned on, so a later bounce-back is published unless a camera shot clears it
        /// first.
        /// </summary>
        private void OnBounceBackDataAvailable(IBounceBackData bbData)
        {
            _logger.LogTrace("OnBounceBackDataAvailable called with the following args: [bbData: {@BounceBackData}]", bbData);
            try
            {
                if (!IsInIonPuttingMode)
                {
                    if (UseBouncebackData)
                    {
                        _sm.Type = "shotUpdateData";
                        _sm.SystemObject = "dsp2-bounce-back-data";

                        _sm.BackSpin = 3000;
                        _sm.SideSpin = 0;

                        // The second argument is true here and false for the first reading, which
                        // marks this event as the bounce-back update.
                        OnShotDataReceived(new ReceivedShotDataEventArgs(_sm, true, false, "dsp2 - OnBounceBackDataReceived()"));
                    }
                    else
                    {
                        UseBouncebackData = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while parsing ball data. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Raised on the calling thread, which for shots is the native callback thread. With no
        /// subscribers, nothing happens.
        /// </summary>
        public virtual void OnShotDataReceived(ReceivedShotDataEventArgs e)
        {
            ShotDataReceived?.Invoke(this, e);
        }
    }
}
