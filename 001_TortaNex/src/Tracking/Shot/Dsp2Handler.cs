using System;
using System.IO;
using TortaNex.Messaging.Models;
using System.Security;
using System.Security.AccessControl;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace TortaNex.Tracking.Shot
{
    internal class Dsp2Handler : IDisposable
    {
        #region Variables

        private readonly ILogger _logger;
        private readonly string _dllPath = Path.Combine(Directory.GetCurrentDirectory(), "torbenia_track_master.dll");
        /// <summary>
        /// This caps AttemptReconnection. Calls one to five each schedule a Shutdown/Initialize
        /// cycle, and the sixth consecutive call without a successful Initialize forces a full
        /// system reconnection instead.
        /// </summary>
        private readonly int _maxReconnectAttempts = 5;
        private float _lastLaunchAngle;
        private float _lastBallSpeed;
        private float _lastBallDirection;
        /// <summary>
        /// _allowBallCallback and _allowBouncebackCallback alternate. Each ball trigger re-enables
        /// bounce-back handling, and each bounce-back re-enables ball handling. Each callback also
        /// flips its own flag after running, so two ball triggers in a row without a bounce-back
        /// between them produce only one shot.
        /// </summary>
        private bool _allowBallCallback;
        private bool _allowBouncebackCallback;
        private bool _dspTrackingDelegatesRegistered = false;
        /// <summary>
        /// This counts reconnection attempts since the last successful Initialize inside
        /// AttemptReconnection. It is reset to 0 only there.
        /// </summary>
        private int _currentConnectionAttempt = 0;
        private bool _isInitializing;
        private IFullSystemInterface _fsi;
        /// <summary>
        /// The ball and bounce-back delegates are kept in fields because native code holds only the
        /// raw function pointers made from them. If these fields stopped referencing the delegates
        /// while the DLL could still call back, the garbage collector could collect them.
        /// </summary>
        private Dsp2Wrapper.Callback_Void _lfbBallCallbackDelegate;
        private Dsp2Wrapper.Callback_Void_Int32 _lfbBounceBackCallbackDelegate;
        private ShotMessage _shotMessage;
        private ISwingHandler _ion;

        #endregion


        #region Properties

        public event EventHandler<ReceivedShotDataEventArgs> ShotDataReceived;

        public bool StopWaitingForShotAfterShot { get; set; } = true;

        public bool IsInitialized { get; private set; } = false;

        public bool IsWaitingForShot { get; private set; } = false;
        public bool IsInIonPuttingMode { get; set; } = false;
        public bool UseBouncebackData { get; private set; } = false;
        public bool IsInSimulationMode { get; set; } = false;

        #endregion


        #region Constructors

        public Dsp2Handler(ILogger<Dsp2Handler> logger)
        {
            _logger = logger;

            RegisterDspTrackingDelegates();
        }

        #endregion


        #region Public Methods

        public bool Initialize(IFullSystemInterface fsi)
        {
            _logger.LogTrace("Initialize called");

            //Exit out if this is already initialized
            if (IsInitialized)
            {
                _logger.LogDebug("Initialize the dsp handler has already been initialized.");
                return true;
            }

            //Keep a reference to the fsi so that tracking configurations can be changed/updated on reinitializations
            if (_fsi == null)
            {
                _fsi = fsi;
            }

            bool shouldReturn = false;

            _isInitializing = true;

            //Attempt to connect with the dsp for the first time, logging any exceptions as needed
            //Connections are successful if 'torbenia_init' returns '1'
            try
            {
                //Register delegates, if they haven't already been registered
                RegisterDspTrackingDelegates();

                //Attempt connection with the DSP
                int result = Dsp2Wrapper.torbenia_init();

                // The DLL reports success only as 1. Any other value is logged together with the
                // DLL's own last-error text.
                if (result != 1)
                {
                    string error = GetLastDLLError(result);
                    _logger.LogError("Failed to initialize the dsp handler. The response received is: {Result}. Details: {Error}", result, error);
                }
                else
                {
                    // _isInitializing is cleared only on success.
                    _isInitializing = false;
                    IsInitialized = true;
                    shouldReturn = true;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_init' on the dsp handler. Details: {@Exception}", e.GetType(), e);
                // An exception from torbenia_init starts the reconnection cycle, and this call still
                // returns false.
                AttemptReconnection(IsWaitingForShot);
            }

            return shouldReturn;
        }

        public bool Shutdown()
        {
            _logger.LogTrace("Shutdown called");

            //Exit out if this isn't already initialized
            if (!IsInitialized)
            {
                return false;
            }

            //Exit out if this is currently initializing (indicates a Shutdown() function call was attempted before an init() call had finished)
            if (_isInitializing)
            {
                _logger.LogError("Shutdown called while the dsp handler is initializing");
                return false;
            }

            bool shouldReturn;

            //Shutdown the DSP connection if it was already initialized, logging any exceptions as needed
            if (IsInitialized)
            {
                try
                {
                    // Logs are pulled from the DLL while the connection is still open, before stop
                    // and close.
                    FlushDspLogs(); //Flush DSP Logs before shutting down
                    Dsp2Wrapper.torbenia_stop_looking();
                    // This keeps a 50 ms gap between stopping the look for a ball and closing the
                    // device connection.
                    Task.Delay(50).Wait();
                    Dsp2Wrapper.torbenia_close();
                    // The state flags are cleared only after both native calls return. If either
                    // throws, IsInitialized stays true and the method returns false.
                    IsInitialized = false;
                    IsWaitingForShot = false;
                    shouldReturn = true;
                }
                catch (Exception e)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while either flushing the dsp logs, calling 'torbenia_stop_looking' on the dsp handler, or calling 'torbenia_close' on the dsp handler. Details: {@Exception}", e.GetType(), e);
                    shouldReturn = false;
                }
            }
            else
            {
                return false;
            }

            return shouldReturn;
        }

        /// Starts waiting for shot data and invokes the callbacks as needed and logging any exceptions
        public int StartWaitingForShot()
        {
            _logger.LogTrace("StartWaitingForShot called");

            try
            {
                // The return value is 1 only when live arming succeeds. It is 0 when not
                // initialized, when already waiting, in simulation mode, or after an exception.
                // Any other value is the DLL's error code.
                int result = 0;

                //Attempt to start waiting for shots if the connection hasn't already been established
                if (!IsWaitingForShot)
                {
                    //Return out if this dsp handler isn't initialized
                    if (!CheckIfInit("StartWaitingForShot"))
                    {
                        return result;
                    }

                    // Simulation mode never touches the DLL. It replays one queued message on a
                    // background task and leaves IsWaitingForShot false, so each call replays
                    // exactly one message.
                    if (IsInSimulationMode)
                    {
                        //Get a shot message from the queue
                        Task.Run(() =>
                        {
                            ShotMessage sm = _fsi.PullNextMessageInShotQueue();
                            OnShotDataReceived(new ReceivedShotDataEventArgs(sm, false, false, "dsp2 - SimModeTrigger"));
                            TriggerIonCamera(sm.BallDirection, sm.LaunchAngle, sm.BallSpeed);
                        });
                    }
                    else
                    {
                        FlushDspLogs(); //Flush DSP Logs before starting

                        // Both alternation flags are reset so that the first trigger after arming
                        // is always processed.
                        _allowBallCallback = true;
                        _allowBouncebackCallback = true;

                        // Function pointers are taken from the field-held delegates rather than
                        // from the methods directly. This keeps the targets reachable for as long
                        // as the handler holds them.
                        IntPtr cb1 = Marshal.GetFunctionPointerForDelegate(_lfbBallCallbackDelegate);
                        IntPtr cb2 = Marshal.GetFunctionPointerForDelegate(_lfbBounceBackCallbackDelegate);

                        result = Dsp2Wrapper.torbenia_look_for_ball_wcb(cb1, cb2);

                        if (result != 1)
                        {
                            string error = GetLastDLLError(result);
                            _logger.LogError("An error occurred when calling 'torbenia_look_for_ball_wcb' on the dsp handler. The response received is: {Response}. Error details: {Error}", result, error);
                        }
                        else
                        {
                            // IsWaitingForShot is set only on a successful native arm. A second
                            // call while it is set only logs a warning.
                            IsWaitingForShot = true;
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("StartWaitingForShot called when already waiting for a shot");
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while starting to wait for a shot. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
                return 0;
            }
        }

        public int StopWaitingForShot()
        {
            _logger.LogTrace("StopWaitingForShot called");

            //Returning a value of '0' indicates a success
            //Returning a value of '2' indicates a failure
            try
            {
                // IsWaitingForShot is cleared even when the handler is not initialized or is in
                // simulation mode. Only an exception from the native call yields 2.
                if (CheckIfInit("StopWaitingForShot") && !IsInSimulationMode)
                {
                    //Call the DSP native-dll function to stop waiting for shots
                    Dsp2Wrapper.torbenia_stop_looking();
                }

                //Update the variable
                IsWaitingForShot = false;

                return 0;
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_stop_looking' on the dsp handler. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
                return 2;
            }
        }

        public void SetIonHandler(ISwingHandler cam)
        {
            _logger.LogTrace("SetIonHandler called");
            // Replacing the ion handler goes back to ball-data shots. TriggerIonCamera decides
            // again whether bounce-back data is needed.
            UseBouncebackData = false;
            _ion = cam;
        }

        public void FlushDspLogs()
        {
            _logger.LogTrace("FlushDspLogs called");
            try
            {
                // A null _fsi here, for example before Initialize or after Dispose, throws. The
                // exception is caught below and starts a reconnection.
                if (_fsi.TortaNexSettings.SaveDspAdvancedLogs)
                {
                    Dsp2Wrapper.torbenia_get_logs();
                }
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'flush_dsp_logs' on the dsp handler. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
            }
        }

        public void Dispose()
        {
            _logger.LogTrace("Dispose called");

            // Shutdown runs first so that the native side stops calling back before the delegate
            // fields are released.
            Shutdown();

            _fsi = null;
            _ion = null;
            _lfbBallCallbackDelegate = null;
            _lfbBounceBackCallbackDelegate = null;
        }

        #endregion


        #region Private Methods

        //Register tracking delegates to ensure garbage collection doesn't remove them
        private void RegisterDspTrackingDelegates()
        {
            _logger.LogTrace("RegisterDspTrackingDelegates called");

            if (!_dspTrackingDelegatesRegistered)
            {
                _logger.LogDebug("Registering the dsp2 handler tracking delegates");

                if (!File.Exists(_dllPath))
                {
                    _logger.LogError("Unable to locate the dsp2 handler dll at {DllPath}", _dllPath);
                }

                _lfbBallCallbackDelegate = OnBallCallback;
                _allowBallCallback = true;

                _lfbBounceBackCallbackDelegate = OnBounceBackCallback;
                _allowBouncebackCallback = true;

                IsWaitingForShot = false;

                // Registration also resets the waiting state and re-enables stopping after a shot.
                StopWaitingForShotAfterShot = true;

                _dspTrackingDelegatesRegistered = true;
            }
        }

        //Run a check to verify the system is initialized
        private bool CheckIfInit(string source)
        {
            _logger.LogTrace("CheckIfInit called with the following args: [source: {Source}]", source);
            if (!IsInitialized)
            {
                _logger.LogWarning("CheckIfInit called the dsp handler isn't initialized");
            }

            return IsInitialized;
        }

        //Attempt to reconnect with the device
        private void AttemptReconnection(bool waitingForShot)
        {
            _logger.LogTrace("AttemptReconection called with the following args: [waitingForShot: {WaitingForShot}]", waitingForShot);


            // The counter is incremented before the limit check. With a limit of 5, the first five
            // failures retry and the sixth escalates.
            _currentConnectionAttempt += 1;

            //Attempt to reconnect, if necessary
            if (_currentConnectionAttempt <= _maxReconnectAttempts)
            {
                _logger.LogError("A reconnection attempt is being made because the connection to the dsp was interrupted");

                // The retry runs on a background task so that a native callback or caller thread
                // is never blocked by the 1 s pause. A failed Initialize calls this method again,
                // which increments the counter, so the chain ends either on success or on the
                // forced full reconnection. An Initialize that threw has already called it, so the
                // chain is not doubled.
                Task.Run(() =>
                {
                    //Stop waiting for shots and shutdown if the dsp is still waiting for shots
                    Shutdown();
                    // This keeps a one-second gap between closing the device and initializing it
                    // again.
                    Task.Delay(1000).Wait();

                    var attempt = _currentConnectionAttempt;
                    //Attempt to restart waiting for shots
                    if (Initialize(_fsi))
                    {
                        _logger.LogDebug("AttemptReconnection shutting down and initializing the dsp handler succeeded. Resetting connection attempts");
                        _currentConnectionAttempt = 0;
                    }
                    else if (attempt == _currentConnectionAttempt)
                    {
                        _logger.LogWarning("AttemptReconnection attempt to initialize after shutting down failed. Attempting reconnection again");
                        // The original waitingForShot value is passed along unchanged. This method
                        // only logs it and never uses it to restart waiting.
                        AttemptReconnection(waitingForShot);
                    }
                });
            }

            //Fully reconnect to other systems and all devices once the max reconnect attempts is reached
            else
            {
                _logger.LogWarning("AttemptReconnection max connection attempts reached. Forcing a full reconnection of the system");
                _fsi.ForceFullReconnectionOfSystem("DSP");
            }
        }

        //Callback for a ball trigger (not a bounceback)
        private void OnBallCallback()
        {
            _logger.LogTrace("OnBallCallback called");

            try
            {
                long systemTimestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
                _logger.LogDebug($"DSP trigger received at timestamp: {systemTimestamp}");

                _fsi.DSPTriggerStartTimestamp = systemTimestamp;

                //Allow the bounceback callback again, regardless of whether or not a callback was accepted
                _allowBouncebackCallback = true;

                //Marshall raw data to the BallInfo object to return the ball data. This will be discarded if the alternation flag was changed elsewhere.
                if (_allowBallCallback)
                {
                    Type t = typeof(Dsp2Wrapper.TORBENIA_BALL_INFO);
                    // The buffer is sized from the managed layout of TORBENIA_BALL_INFO, so the native
                    // fill and PtrToStructure must agree on that layout. The buffer is released
                    // right after the copy, and the parsed data no longer points into unmanaged
                    // memory.
                    IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(t));
                    Dsp2Wrapper.torbenia_get_ball_info(ptr);
                    Dsp2Wrapper.TORBENIA_BALL_INFO ballInfo = (Dsp2Wrapper.TORBENIA_BALL_INFO)Marshal.PtrToStructure(ptr, t);
                    Marshal.FreeHGlobal(ptr);

                    //Parse and pass the data back to the callback
                    Dsp2BallData ballData = new Dsp2BallData(ballInfo);
                    OnBallDataAvailable(ballData);
                }

                //Toggle the allow ball callback back for the next callback
                _allowBallCallback = !_allowBallCallback;
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while retrieving ball data. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
            }
        }

        //Callback for a ball bounceback
        private void OnBounceBackCallback(int unused)
        {
            _logger.LogTrace("OnBounceBackCallback called with the following args: [unused: {Unused}]", unused);

            try
            {
                //Allow the ball callback again, regardless of whether or not a callback was accepted
                _allowBallCallback = true;

                //Marshall raw data to the local object to return the bounceback data
                //This is discarded sometimes if the alternation flag was changed elsewhere.
                //(The callback was being triggered immediately after the callback responsible for calculating the ball data was being triggered)
                if (_allowBouncebackCallback)
                {
                    Type t = typeof(Dsp2Wrapper.TORBENIA_BB_INFO);
                    // This uses the same allocate, fill, copy and free sequence as the ball
                    // callback, here sized for TORBENIA_BB_INFO.
                    IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(t));
                    Dsp2Wrapper.torbenia_get_bounce_back_info(ptr);
                    Dsp2Wrapper.TORBENIA_BB_INFO bbInfo = (Dsp2Wrapper.TORBENIA_BB_INFO)Marshal.PtrToStructure(ptr, t);
                    Marshal.FreeHGlobal(ptr);

                    //Parse and pass the data back to the callback
                    Dsp2BounceBackData bbData = new Dsp2BounceBackData(bbInfo);
                    OnBounceBackDataAvailable(bbData);
                }

                //Toggle the allow bounceback callback back for the next callback
                _allowBouncebackCallback = !_allowBouncebackCallback;
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while retrieving ball bounceback info. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
            }
        }

        /// <summary>
        /// On .NET Framework 4.x, this attribute lets the catch below receive access violations
        /// raised inside the native call. In that case the method returns an empty string instead
        /// of ending the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private string GetLastDLLError(int code)
        {
            _logger.LogTrace("GetLastDLLError called with the following args: [code: {Code}]", code);

            try
            {

                return Marshal.PtrToStringAnsi(Dsp2Wrapper.torbenia_get_last_error());
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'torbenia_get_last_error' on the dsp handler. Details: {@Exception}", e.GetType(), e);
                return "";
            }
        }

        private void OnBallDataAvailable(IBallData ballData)
        {
            _logger.LogTrace("OnBallDataAvailable called with the following args: [ballData: {@BallData}]", ballData);

            _logger.LogDebug("DSP shot data triggered");

            try
            {
                bool canTriggerShot;
                //Only check the values if required and there is an active connection. Otherwise, set this to true and assume that shot triggers are allowed.

                if (_fsi.TortaNexSettings.RequireIonArmedTracks && _fsi.IsGolfGameConnected)
                {
                    _logger.LogDebug("A game client is connected and the current settings require the ion handler to be armed and allow for shots. The ion handler AllowShots property is {AllowShots}", _ion.AllowShots);
                    canTriggerShot = _ion.AllowShots;
                }
                else
                {
                    canTriggerShot = true;
                }

                if (canTriggerShot)
                {
                    if (!IsInIonPuttingMode)
                    {
                        // This marks the current wait as used so that a later StartWaitingForShot
                        // can arm again.
                        IsWaitingForShot = false;

                        // Angle and speed come from the velocity components. Direction comes from
                        // the screen hit position scaled by the tee-to-screen distance, the
                        // tracking width and the current camera line offset.
                        _lastLaunchAngle = (float)MathHelper.GetLaunchAngle(
                            ballData.VelocityX,
                            ballData.VelocityY,
                            ballData.VelocityZ,
                            ballData.ScreenCollisionY
                        );
                        _lastBallSpeed = (float)MathHelper.GetBallSpeed(
                            ballData.VelocityX,
                            ballData.VelocityY,
                            ballData.VelocityZ
                        );
                        _lastBallDirection = (float)MathHelper.GetBallDirection(
                            ballData.ScreenCollisionX,
                            _fsi.TrackingConfiguration.TeeToScreen,
                            _fsi.TrackingConfiguration.TrackingWidth,
                            _fsi.CurrentCamLineOffset,
                            true
                        );

                        _logger.LogDebug($"The current ball direction ([{_lastBallDirection}]) and camera line offset ([{_fsi.CurrentCamLineOffset}]) will be used to calculate a golf shot");

                        _shotMessage = new ShotMessage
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
                            SpinAxis = 0f,
                            SideSpin = 0f,
                            BallDirection = _lastBallDirection,
                            LaunchAngle = _lastLaunchAngle,
                            BallSpeed = _lastBallSpeed
                        };

                        _shotMessage.SpinRate = _ion?.GetSpinData(_shotMessage.LaunchAngle, _shotMessage.BallSpeed) ?? 0f;

                        //Pass the data back to the callback
                        OnShotDataReceived(new ReceivedShotDataEventArgs(_shotMessage, false, false, "dsp2 - OnShotDataReceived()"));

                        // The camera is triggered after the shot event is raised. This step also
                        // decides whether the following bounce-back will send an update.
                        TriggerIonCamera(_lastBallDirection, _lastLaunchAngle, _lastBallSpeed);
                    }
                    else
                    {
                        _logger.LogWarning("OnBallDataAvailable ball data received, but ion handler is in putting mode");
                    }
                }
                else
                {
                    _logger.LogDebug("OnBallDataAvailable ball data received, but a game client isn't currently connected and/or the ion handler isn't allowing shots");

                    // A rejected trigger re-arms tracking after 100 ms on a background task. The
                    // trigger has ended this wait, as for an accepted one. A failed re-arm is
                    // logged.
                    IsWaitingForShot = false;
                    Task.Run(() =>
                    {
                        Task.Delay(100).Wait();
                        int startResult = StartWaitingForShot();
                        switch (startResult)
                        {
                            case 1:
                                break;
                            case 0:
                                _logger.LogError("The dsp handler is not initialized or is already waiting for a shot");
                                break;
                            case 2:
                                _logger.LogError("The dsp handler is not initialized");
                                break;
                            default:
                                _logger.LogError("The response from the dsp handler to start tracking was abnormal. Details: {Result}", startResult);
                                break;
                        }
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while parsing ball data. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
            }
        }

        private void TriggerIonCamera(float lastBallDirection, float lastLaunchAngle, float lastBallSpeed)
        {
            _logger.LogTrace("TriggerIonCamera called with the following args: [lastBallDirection: {LastBallDirection}, lastLaunchAngle: {LastLaunchAngle}, lastBallSpeed: {LastBallSpeed}]", lastBallDirection, lastLaunchAngle, lastBallSpeed);

            if (_ion != null)
            {
                // A camera that has become available again switches shots back to ball data.
                if (_ion.IsCameraAvailable)
                {
                    UseBouncebackData = false;
                }
            }

            //Only allow the ion handler to respond to shots that were triggered using ball data - not bounceback data
            if (!UseBouncebackData)
            {
                if (_ion != null)
                {
                    if (_ion.IsCameraAvailable)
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

        private void OnBounceBackDataAvailable(IBounceBackData bbData)
        {
            _logger.LogTrace("OnBounceBackDataAvailable called with the following args: [bbData: {@BounceBackData}]", bbData);

            //Update the latest bounceback info

            try
            {
                //For potential bounceback to driving range use
                if (!IsInIonPuttingMode)
                {
                    // Updates are sent only when the last TriggerIonCamera call found no usable
                    // camera. Otherwise the first bounce-back only sets the flag, and later
                    // bounce-backs send updates until the next camera trigger clears it. A
                    // bounce-back before any ball shot finds no message and sends nothing.
                    if (UseBouncebackData && _shotMessage != null)
                    {
                        // This reuses and changes the message built for the last ball shot.
                        _shotMessage.Type = "shotUpdateData";
                        _shotMessage.SystemObject = "dsp2-bounce-back-data";
                        _shotMessage.TrackingUsed = "dsp2-bounce-back-data";

                        float hookSlice = bbData.HookSlice;
                        double reboundX = bbData.ReboundX;
                        double reboundY = bbData.ReboundY;
                        double timeScreenToRebound = bbData.TimeFromScreenToRebound;
                        double timeTeeToScreen = bbData.TimeFromTeeToScreen;

                        // The backspin and side spin are fixed values. The bounce-back fields read
                        // above do not change the message.
                        _shotMessage.BackSpin = 3000f;
                        _shotMessage.SideSpin = 0f;

                        OnShotDataReceived(new ReceivedShotDataEventArgs(_shotMessage, true, false, "dsp2 - OnBounceBackDataReceived()"));
                    }
                    else
                    {
                        UseBouncebackData = true;
                    }
                }
            }          
            catch (Exception e)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while parsing ball data. Details: {@Exception}", e.GetType(), e);
                AttemptReconnection(IsWaitingForShot);
            }
        }

        public virtual void OnShotDataReceived(ReceivedShotDataEventArgs e)
        {
            ShotDataReceived?.Invoke(this, e);
        }

        #endregion

    }

    #region Structs

    /// <summary>
    /// Wraps one copy of the native ball record as IBallData. The properties read fields straight
    /// through with no unit conversion.
    /// </summary>
    internal sealed class Dsp2BallData : IBallData
    {
        private Dsp2Wrapper.TORBENIA_BALL_INFO _hwBallInfo;

        #region Properties

        public double VelocityX => _hwBallInfo.vel_x;
        public double VelocityY => _hwBallInfo.vel_y;
        public double VelocityZ => _hwBallInfo.vel_z;
        public double TeeFrameX => _hwBallInfo.tee_x;
        public double TeeFrameY => _hwBallInfo.tee_y;
        public double ScreenFrameX => _hwBallInfo.screen_x;
        public double ScreenFrameY => _hwBallInfo.screen_y;
        public double ScreenCollisionX => _hwBallInfo.pos_screen_x;
        public double ScreenCollisionY => _hwBallInfo.pos_screen_y;

        #endregion


        #region Constructors

        internal Dsp2BallData(Dsp2Wrapper.TORBENIA_BALL_INFO hwBallInfo) => _hwBallInfo = hwBallInfo;

        #endregion

        public IBallData Clone()
        {
            return new Dsp2BallData(_hwBallInfo);
        }
    }

    /// <summary>
    /// Wraps one copy of the native bounce-back record as IBounceBackData.
    /// </summary>
    internal sealed class Dsp2BounceBackData : IBounceBackData
    {
        private Dsp2Wrapper.TORBENIA_BB_INFO _hwBBInfo;

        #region Properties

        public int HookSlice => _hwBBInfo.hookslice;
        public double ReboundX => _hwBBInfo.rebound_x;
        public double ReboundY => _hwBBInfo.rebound_y;
        public double TimeFromScreenToRebound => _hwBBInfo.time_from_screen_to_rebound;
        public double TimeFromTeeToScreen => _hwBBInfo.time_from_tee_to_screen;

        #endregion


        #region Constructors

        internal Dsp2BounceBackData(Dsp2Wrapper.TORBENIA_BB_INFO hwBBInfo) => _hwBBInfo = hwBBInfo;

        #endregion

        public IBounceBackData Clone()
        {
            return new Dsp2BounceBackData(_hwBBInfo);
        }
    }

    #endregion
}
