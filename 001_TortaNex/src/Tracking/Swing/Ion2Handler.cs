using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using TortaNex.Messaging.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static TortaNex.Tracking.Swing.Ion2Wrapper;

namespace TortaNex.Tracking.Swing;

/// <summary>
/// Handler for the camera.
/// </summary>
public class Ion2Handler : ISwingHandler, IDisposable
{
    /// <summary>
    /// All handler state is written both from the camera callbacks and from the polling task.
    /// </summary>
    private readonly ILogger<Ion2Handler> _logger;
    private readonly int _isArmedDelay = 100;
    private bool _watchForBallStatus;
    private double _lastLaunchAngle;
    private double _lastBallSpeed;
    private double _lastBallDirection;
    private int _shotId;
    private CameraBallDetectionStatus _ballDetectionStatus = CameraBallDetectionStatus.NotDetected;
    /// <summary>
    /// These fields hold the callback delegates passed to native code. The references keep the
    /// delegates from being garbage-collected while the camera can still call them.
    /// </summary>
    private CameraSpinCallback? _spinCallbackDelegate;
    private IONPuttingCallback? _ionPuttingCallbackDelegate;
    private ShotMessage? _shotMessage;
    private Task? _ballStatusTask;

    /// <summary>
    /// Gets a value indicating whether the camera is allowed to send shot data through.
    /// </summary>
    public bool AllowShots { get; private set; }

    /// <summary>
    /// Gets the distance from the centerline of the tee that the ball is at.
    /// </summary>
    public float CenterlineOffsetFromTee { get; private set; } = 0f;

    /// <summary>
    /// Gets a value indicating whether the camera is armed and ready to hit.
    /// </summary>
    public bool IsArmed { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the camera has been successfully initialized.
    /// </summary>
    public bool IsCameraAvailable => IsInitialized;

    /// <summary>
    /// Gets a value indicating whether the camera is currently in putting mode.
    /// </summary>
    public bool IsInIonPuttingMode { get; set; }

    /// <summary>
    /// Gets a value indicating whether the camera is initialized.
    /// </summary>
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the tracker is currently generating fake shot data in auto-simulation mode.
    /// </summary>
    public bool IsInSimulationMode { get; set; }

    /// <summary>
    /// Gets a value indicating whether the napoleon is waiting for the camera for a shot.
    /// </summary>
    public bool IsWaitingForShot { get; private set; } = false;

    public bool IsPuttingInitialized { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the camera was initialized for a right-handed player.
    /// </summary>
    public bool RightHandedPlayer { get; private set; } = false;

    /// <summary>
    /// The event that is emitted when data is received after a shot.
    /// </summary>
    public event EventHandler<ReceivedShotDataEventArgs>? ShotUpdateDataReceived;

    /// <summary>
    /// The event that is emitted when the ball status changes within the camera.
    /// </summary>
    public event EventHandler<BallStatusEventArgs>? BallStatusChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="Ion2Handler"/> class.
    /// </summary>
    /// <param name="logger">An object implementation of the <see cref="ILogger"/> interface.</param>
    public Ion2Handler(ILogger<Ion2Handler> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Initializes the camera.
    /// </summary>
    /// <param name="rightHandedPlayer">Whether the player using this is right handed.</param>
    /// <param name="useForEmptyData">Indicates whether or not the camera is really being used as a device for sending data. If so, we will skip setting up some not needed data.</param>
    /// <returns>True if the camera was successfully initialized, false otherwise.</returns>
    public bool Initialize(bool rightHandedPlayer, bool useForEmptyData)
    {
        _logger.LogTrace("Ion2Handler Initialize called");
        var success = false;
        try
        {
            if (!useForEmptyData && !IsInitialized)
            {
                // The delegates are assigned here, before the native Initialize converts
                // _spinCallbackDelegate into a function pointer. A camera that is already
                // initialized keeps the delegates the native side holds.
                _spinCallbackDelegate = OnSpinCallback;
                _ionPuttingCallbackDelegate = OnIonPuttingCallback;
            }
            else
            {
                IsWaitingForShot = true;
            }

            // Calling this again after a successful initialisation only logs an error and returns
            // false.
            if (!IsInitialized)
            {
                var result = Ion2Wrapper.Initialize(
                    new InitializeParams()
                    {
                        // With empty data no spin callback is set up.
                        m_spinCallback = _spinCallbackDelegate == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(_spinCallbackDelegate)
                    });
                if (result != 0)
                {
                    var errorString = GetErrorString(result);

                    _logger.LogError("An error occurred while calling 'Initialize' on the ion2 controller. Error details: {Error}. Error code: {InitResult}", errorString, result);
                    return false;
                }
                else
                {
                    // IsInitialized must be set first, because SetGolferHand does nothing until it
                    // is true.
                    IsInitialized = true;
                    SetGolferHand(rightHandedPlayer);
                    // The flag must be true before the polling task starts; otherwise its loop
                    // exits immediately.
                    _watchForBallStatus = true;
                    IsWaitingForShot = true;
                    WatchForBallDetectionStatusChange();
                    success = true;
                    // Shots stay blocked until the polling task sees exactly one ball.
                    AllowShots = false;
                }
            }
            else
            {
                _logger.LogError("The ion2 handler is already initialized");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while initializing the ion2 handler. Details: {@Exception}", ex.GetType(), ex);
            success = false;
        }

        return success;
    }

    /// <summary>
    /// Shuts down the camera.
    /// </summary>
    /// <returns>True if the camera was properly shut down, false if it failed or was not initialized.</returns>
    public bool Shutdown()
    {
        _logger.LogTrace("Ion2Handler Shutdown called");
        try
        {
            if (IsInitialized)
            {
                // Clearing the flag ends the polling loop at its next check; the loop is waited
                // for, so no poll calls into the camera during the native Destroy call.
                _watchForBallStatus = false;
                _ballStatusTask?.Wait();
                IsWaitingForShot = false;
                int result = Destroy();
                if (result != 0)
                {
                    var errorString = GetErrorString(result);
                    _logger.LogError("An error ocurred while calling 'Destroy' on the ion2 controller. Error details: {Error}. Error code: {Response}", errorString, result);

                    // This exception is caught below, so the caller gets false and IsInitialized
                    // stays true.
                    throw new HardwareException($"Error shutting down Ion2 : {result} -- {errorString}");
                }

                IsInitialized = false;
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while shutting down the ion2 handler. Details: {@Exception}", ex.GetType(), ex);
            return false;
        }
    }

    public void SetGolferHand(bool rightHanded)
    {
        _logger.LogTrace("SetCameraForPlayerHanded called with the following args: [rightHanded: {RightHanded}]", rightHanded);
        try
        {
            if (IsInitialized)
            {
                RightHandedPlayer = rightHanded;
                if (rightHanded)
                {
                    EnableSpinCamRight(); // Tell the camera we're using a right-handed player
                }
                else
                {
                    EnableSpinCamLeft(); // Tell the camera we're using a left-handed player
                }

                _logger.LogDebug($"Ion2 player hand set to: {(rightHanded ? "Right Handed" : "Left Handed")}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while setting the camera for the player. Details: {@Exception}", ex.GetType(), ex);
        }
    }

    /// <summary>
    /// Alerts the camera that a shot has been made. This starts the camera's internal timer to watch the bottom of the club
    /// for spins, etc.
    /// </summary>
    /// <param name="launchDirection">Launch direction in degrees</param>
    /// <param name="launchAngle">Launch Angle in degrees</param>
    /// <param name="ballSpeed">Ball Speed in mph</param>
    public void ShotDetected(float launchDirection, float launchAngle, float ballSpeed)
    {
        _logger.LogTrace($"{nameof(ShotDetected)} called with the following args: [launchDirection: {{LaunchDirection}}, launchAngle: {{LaunchAngle}}, ballSpeed: {{BallSpeed}}]", launchDirection, launchAngle, ballSpeed);
        try
        {
            // This must be called when making a shot to tell
            // the camera it is expected to be able to record spin
            // data coming up soon. 
            ThrowIfNoInit();
            // These values are stored for OnSpinCallback, which uses them to build fallback data
            // if the camera spin calculation times out.
            _lastBallDirection = launchDirection;
            _lastLaunchAngle = launchAngle;
            _lastBallSpeed = ballSpeed;

            int response = Ion2Wrapper.ShotDetected(
                new ShotDetectedParams
                {
                    shotID = _shotId,
                    launchAngleFromTracks = launchAngle,
                    ballMPHFromTracks = ballSpeed
                });
            // The ID advances even if the native call returns an error, so every call gets a new
            // ID.
            _shotId++;

            if (response != 0)
            {
                var errorStr = GetErrorString(response);
                _logger.LogError("An error occurred while calling 'ShotDetected' on the ion2 controller. Error details: {Error}", errorStr);
                // This is caught by the handler below and only logged, so callers never see the
                // error.
                ThrowEx($"Ion2 Camera ShotDetected error: {errorStr}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while calling 'ShotDetected' on the ion2 controller. Details: {@Exception}", ex.GetType(), ex);
        }
    }

    /// <summary>
    /// Stores the given values as the last detected shot and logs that empty data was requested.
    /// No shot data is sent.
    /// </summary>
    /// <param name="launchDirection">The original launch direction.</param>
    /// <param name="launchAngle">The original launch angle.</param>
    /// <param name="ballSpeed">The original ball speed.</param>
    public void TriggerEmptyData(float launchDirection, float launchAngle, float ballSpeed)
    {
        _logger.LogTrace($"{nameof(TriggerEmptyData)} called with the following args: [launchDirection: {{LaunchDirection}}, launchAngle: {{LaunchAngle}}, ballSpeed: {{BallSpeed}}]",
            launchDirection, launchAngle, ballSpeed);

        try
        {
            // Only the stored last-shot values take effect. The callback data built here is never
            // sent.
            _lastBallDirection = launchDirection;
            _lastLaunchAngle = launchAngle;
            _lastBallSpeed = ballSpeed;
            CameraSpinCallbackData spinCallbackData = new()
            {
                m_cameraSpinCalculationTimedOut = true,
                m_clubDataIsValid = false,
            };

            _logger.LogDebug("TRYING TO LOG DUMMY DATA");
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while 'triggering empty data' which isn't actually doing anything. Details: {@Exception}", ex.GetType(), ex);
        }
    }

    /// <summary>
    /// Raises the <see cref="ShotUpdateDataReceived"/> event.
    /// </summary>
    /// <param name="e">The <see cref="ReceivedShotDataEventArgs"/> instance containing the event data.</param>
    public virtual void OnShotUpdateDataReceived(ReceivedShotDataEventArgs e)
    {
        ShotUpdateDataReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the <see cref="BallStatusChanged"/> event.
    /// </summary>
    /// <param name="e">The <see cref="BallStatusEventArgs"/> instance containing the event data.</param>
    public virtual void OnBallStatusChanged(BallStatusEventArgs e)
    {
        BallStatusChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Gets a spin offset for the shot; always 0.
    /// </summary>
    /// <param name="launchAngle"></param>
    /// <param name="ballSpeed"></param>
    /// <returns></returns>
    public float GetSpinData(float launchAngle, float ballSpeed)
    {
        return 0f;
    }

    /// <summary>
    /// Returns 0 both on success and when any exception is caught, so the return value does not
    /// tell the two apart.
    /// </summary>
    public int InitializeIonPutting(bool rightHandedPlayer)
    {
        _logger.LogTrace($"{nameof(InitializeIonPutting)} called with the following args: [rightHandedPlayer: {{RightHandedPlayer}}]", rightHandedPlayer);
        try
        {
            // Putting mode stays off unless native initialisation succeeds.
            IsInIonPuttingMode = false;
            if (IsPuttingInitialized)
            {
                throw new HardwareInitException(HardwareInitException.ErrorSource.Camera, 0, "Ion2 putting already initialized.");
            }

            int initResponse = IONPuttingInitialize(new IONPuttingInitializeParams { m_puttingCallback = _ionPuttingCallbackDelegate });
            if (initResponse != 0)
            {
                var errorString = GetErrorString(initResponse);
                throw new HardwareInitException(HardwareInitException.ErrorSource.Camera, initResponse, "Ion2 putting initialize error: " + errorString);
            }

            // IsPuttingInitialized must be set before EnableIonPuttingCam. Otherwise that method
            // would call back into this one.
            IsPuttingInitialized = true;
            IsInIonPuttingMode = true;
            EnableIonPuttingCam(rightHandedPlayer, true);
            return initResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while calling 'IONPuttingInitialize' on the ion2 controller. Details: {@Exception}", ex.GetType(), ex);
            return 0;
        }
    }

    public void EnableIonPuttingCam(bool rightHanded, bool enabled)
    {
        _logger.LogTrace($"{nameof(EnableIonPuttingCam)} called with the following args: [rightHanded: {{RightHanded}}, enabled: {{Enabled}}]", rightHanded, enabled);
        try
        {
            if (IsPuttingInitialized)
            {
                if (enabled)
                {
                    if (rightHanded)
                    {
                        EnableIONPuttingCamRight();
                    }
                    else
                    {
                        EnableIONPuttingCamLeft();
                    }
                }
                else
                {
                    DisableIONPuttingCam();
                }
            }
            else if (enabled)
            {
                // Putting is initialised the first time it is enabled, which also enables the
                // camera.
                InitializeIonPutting(rightHanded);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while enabling putting on the ion controller. Details: {@Exception}", ex.GetType(), ex);
        }
    }

    public void Dispose()
    {
        _logger.LogTrace($"{nameof(Dispose)} called");
        // Shutdown runs first so that polling ends and the native side stops calling back before
        // the delegate fields are released.
        Shutdown();
        _spinCallbackDelegate = null;
        _ionPuttingCallbackDelegate = null;
    }

    /// <summary>
    /// Watches to see if the ball detection status on the physical camera has changed. If it
    /// has, the <see cref="BallStatusChanged" /> event is triggered with the appropriate arguments.
    /// </summary>
    private void WatchForBallDetectionStatusChange()
    {
        _logger.LogTrace(nameof(WatchForBallDetectionStatusChange) + " called");
        try
        {
            // Polling runs on a thread-pool thread, so BallStatusChanged handlers run there too.
            // The loop polls with no delay between calls to IsBallReady.
            _ballStatusTask = Task.Run(() =>
            {
                while (_watchForBallStatus)
                {
                    try
                    {
                        CameraBallDetectionStatus ballDetectStatus = CameraBallDetectionStatus.NotDetected;
                        float centerlineOffset = 0f;
                        switch (IsBallReady())
                        {
                            case -1:
                                ballDetectStatus = CameraBallDetectionStatus.NotDetected;
                                IsArmed = false;
                                break;
                            case 0:
                                ballDetectStatus = CameraBallDetectionStatus.NotDetected;
                                IsArmed = false;
                                break;
                            case 1:
                                ballDetectStatus = CameraBallDetectionStatus.OneBallDetected;
                                // The offset is read only when exactly one ball is seen. Every
                                // other status reports an offset of 0.
                                centerlineOffset = GetTargetLineOffset() * 12f;
                                CenterlineOffsetFromTee = centerlineOffset;
                                IsArmed = true;
                                // AllowShots is set here and cleared only after a spin callback,
                                // so it stays true while the ball is removed again.
                                AllowShots = true;
                                break;
                            case 2:
                                ballDetectStatus = CameraBallDetectionStatus.MultipleBallsDetected;
                                IsArmed = false;
                                break;
                            default:
                                ballDetectStatus = CameraBallDetectionStatus.NotDetected;
                                IsArmed = false;
                                break;
                        }

                        // The event fires only on a change, so repeated polls with the same status
                        // raise nothing.
                        if (ballDetectStatus != _ballDetectionStatus)
                        {
                            _logger.LogDebug("The ion2 handler ball state has changed from {CurrentStatus} to {NewStatus}", _ballDetectionStatus, ballDetectStatus);
                            _ballDetectionStatus = ballDetectStatus;
                            OnBallStatusChanged(new BallStatusEventArgs(_ballDetectionStatus, centerlineOffset));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed poll is logged, and polling goes on.
                        _logger.LogError("A(n) {ExceptionType} was caught while watching for a ball status change. Details: {@Exception}", ex.GetType(), ex);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while running the task to watch for a ball status change. Details: {@Exception}", ex.GetType(), ex);
        }
    }

    private static void ThrowEx(string message)
    {
        throw new HardwareException(message);
    }

    private void ThrowIfNoInit()
    {
        if (!IsInitialized)
        {
            ThrowEx("Ion2 is not initialized.");
        }
    }

    private string? GetErrorString(int errorNum)
    {
        _logger.LogTrace("GetErrorString called with the following args: [errorNum: {ErrorNum}]", errorNum);
        try
        {
            // The native string is read as ANSI, and an empty string stands in when marshalling
            // fails.
            return Marshal.PtrToStringAnsi(Ion2Wrapper.GetErrorString(errorNum));
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while either calling 'GetErrorString' on the ion2 controller or marshalling the response. Details: {@Exception}", ex.GetType(), ex);
            return "";
        }
    }

    /// <summary>
    /// Native code invokes this once per shot. It returns 1 when the data was handled and 0 when an
    /// exception occurred.
    /// </summary>
    private int OnSpinCallback(CameraSpinCallbackData d)
    {
        _logger.LogTrace("OnSpinCallback called with the following args: [d: {@D}]", d);
        try
        {
            _shotMessage = new ShotMessage
            {
                Type = "shotUpdateData",
                SystemObject = "ion2-data",
            };

            var camData = new Ion2CameraData(d);
            _logger.LogDebug("OnSpinCallback data received: " + JsonConvert.SerializeObject(d));
            // Fallback values are built only on timeout. Even then, camera spin and club values
            // are kept whenever the camera marks its spin data as valid.
            if (d.m_cameraSpinCalculationTimedOut)
            {
                _logger.LogDebug("The camera spin calculation timed out on the ion2 handler... generating data from the last detected shot");
                // Random club data is generated on every timeout, even when it is not used.
                var additionalClubData = CalculatedSpinAndClub.GetRandomClubData(_lastBallSpeed);

                var hasValidSpinData = camData.SpinDataIsValid;
                // Choose backspin and sidespin based on what we have available.
                var backspin = hasValidSpinData ? camData.BackSpin : CalculatedSpinAndClub.FindMostSuitableBackspinForBallSpeedAndLaunchAngle(
                    _lastBallSpeed, _lastLaunchAngle);
                var sidespin = hasValidSpinData ? camData.SideSpin : CalculatedSpinAndClub.GetRandomSideSpin(_lastBallDirection);
                var clubHeadSpeed = hasValidSpinData ? camData.ClubHeadSpeed : additionalClubData.HeadSpeed;
                var clubFaceAngle = hasValidSpinData ? camData.ClubFaceAngle : additionalClubData.FaceAngle;
                var clubPathAngle = hasValidSpinData ? camData.ClubPathAngle : additionalClubData.PathAngle;

                camData = new Ion2CameraData(new CameraSpinCallbackData
                {
                    m_cameraSpinCalculationTimedOut = camData.HwCamData.m_cameraSpinCalculationTimedOut,
                    m_backspin = (float)backspin,
                    m_sidespin = (float)sidespin,
                    m_riflespin = camData.HwCamData.m_riflespin,
                    m_clubDataIsValid = camData.HwCamData.m_clubDataIsValid,
                    m_clubheadSpeed = (float)clubHeadSpeed,
                    m_clubfaceAngle = (float)clubFaceAngle,
                    m_clubpathAngle = (float)clubPathAngle
                });

                // Consumers can tell generated data from camera data by SystemObject.
                _shotMessage.SystemObject = hasValidSpinData ? "ion2-data" : "ion2-dummy-data";
            }

            _shotMessage.BackSpin = camData.BackSpin;
            _shotMessage.SideSpin = camData.SideSpin;
            _shotMessage.ClubAngleFace = camData.ClubFaceAngle;
            _shotMessage.ClubAnglePath = camData.ClubPathAngle;
            _shotMessage.ClubHeadSpeed = camData.ClubHeadSpeed;
            OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(_shotMessage, updateMessage: true, goodCamData: true, "ion2 - OnSpinCallBack()"));
            // After each shot, shots stay blocked until the polling task sees exactly one ball
            // again.
            AllowShots = false; // Need (someone / motion sensor) to reset camera so it can fire again
            return 1;
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while parsing camera spin data. Details: {@Exception}", ex.GetType(), ex);
            return 0;
        }
    }

    private int OnIonPuttingCallback(IONPuttingCallbackData p)
    {
        _logger.LogTrace("OnIonPuttingCallback called with the following args: [p: {@P}]", p);
        try
        {
            // Callbacks arriving before putting is initialised return 0 and raise no event.
            if (IsPuttingInitialized)
            {
                var messageData = new ShotMessage
                {
                    SystemObject = "ion2-ion-putting-1",
                    BallSpeed = p.m_ballSpeedMPH,
                    LaunchAngle = 0f,
                    BallDirection = p.m_ballAngle,
                    Timestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now),
                    SpinAxis = 0f, // No spin.
                    SpinRate = 0f, // Same as above.
                    BackSpin = 0f, // Same
                    SideSpin = 0f, // Same and so on.
                    VelocityX = 0f,
                    VelocityY = 0f,
                    VelocityZ = 0f,
                    TeeFrameX = 0f,
                    TeeFrameY = 0f,
                    ScreenFrameX = 0f,
                    ScreenFrameY = 0f,
                    ScreenCollisionX = 0f,
                    ScreenCollisionY = 0f
                };

                // The same message object is sent in both events and changed between them, so a
                // handler that keeps the first event's message will see the second event's Type
                // and SystemObject.
                OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(messageData, updateMessage: false, goodCamData: false, "ion2 - Putting #1"));
                messageData.Type = "shotUpdateData";
                messageData.SystemObject = "ion2-ion-putting-2";
                OnShotUpdateDataReceived(new ReceivedShotDataEventArgs(messageData, updateMessage: true, goodCamData: false, "ion2 - Putting #2"));
                return 1;
            }
            else
            {
                return 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("A(n) {ExceptionType} was caught while parsing ion putting data and triggering events. Details: {@Exception}", ex.GetType(), ex);
            return 0;
        }
    }
}
