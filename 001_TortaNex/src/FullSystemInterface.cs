/*
 * Coordinates the simulator's shot-tracking hardware and its client-facing server. It picks a
 * tracks handler (DSP through dsp2 or valnolor, linescan, launch monitor or a dummy) and an Ion
 * camera handler from the settings, then initializes and arms them, and turns their events into
 * messages for connected clients, managed games and the cloud. In full mode the startup order is
 * AuthenticateWithServer, then SyncConfigFiles, then ValidateConnection, and only after that can
 * InitializeSystem succeed; the lite constructor skips all of this and only starts the server.
 * Each shot arrives as a tracks message and a camera update, and shared per-shot fields make
 * clients receive the tracks data first, whichever arrives first. Arming follows client commands
 * through StartWaitForShot and StopWaitForShot, which poll and re-arm on background tasks, and
 * simulation mode arms the handlers through separate simulation tasks while keeping a queue of
 * cloud shots.
 */
using TortaNex.Config;
using TortaNex.Clients;
using TortaNex.Server;
using TortaNex.Handlers;
using TortaNex.Tracking;
using TortaNex.Messaging;
using TortaNex.Tracking.Shot;
using TortaNex.Tracking.Swing;
using TortaNex.Messaging.Models;
using TortaNex.Ui;
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace TortaNex
{
    /// <summary>
    /// Single coordinator that owns every hardware handler reference and the per-shot state. Server
    /// command and shot-complete events are wired to it in ValidateConnection or, in lite mode, in
    /// LiteModeSetup. The dsp2, valnolor, linescan, ion3 and launch-monitor handlers receive this
    /// instance when they are created or initialized.
    /// </summary>
    public sealed class FullSystemInterface : IFullSystemInterface
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly IAdminDashboardClient _adminDashboardClient;
        /// <summary>
        /// Created only by the full constructor, so it stays null in lite mode; PullLicense and
        /// UpdateLicense check for that.
        /// </summary>
        private readonly GameLicenseSql _gameAuthSql;
        private readonly ISocketServer _server;
        private readonly ISyslogServer _syslogServer;
        private readonly HardwareHelper _hardwareHelper;
        private readonly bool _pgaShowAuthBypass;

        //  Private variables
        private readonly int _maxStartTrackingCycles = 20;
        /// <summary>
        /// Together with _maxStartTrackingCycles this bounds how long StartWaitingForShotTask waits
        /// for _systemState to reach 2: 20 polls of 500 ms, about 10 seconds.
        /// </summary>
        private readonly int _startTrackingMilliDelay = 500;
        
        /// <summary>
        /// Set to the lower-cased TrackingDevice setting by InitializeTrackingSystem and used only
        /// in log text.
        /// </summary>
        private string _tracksUsedName = "None";
        /// <summary>
        /// Restarted in SendShotMessage for each tracks shot; both distribute methods log its
        /// elapsed time to measure how long delivery to clients took.
        /// </summary>
        private Stopwatch _stopwatch;

        /// <summary>
        /// Null when built by the lite constructor. Some paths guard it with null checks, others
        /// rely on _liteMode instead.
        /// </summary>
        private MainForm _mainForm;
        
        /// <summary>
        /// Set only by the lite constructor. Its presence also switches on message logging in
        /// SendAutoShooterMessages.
        /// </summary>
        private FormLite _formLite;

        /// <summary>
        /// Resolved in ValidateConnection after a successful license check, so it is null before
        /// that and in lite mode.
        /// </summary>
        private ManagedGames _managedGames;
        /// <summary>
        /// Created in ValidateConnection once the server has started; it is told when a shot begins
        /// and receives the finished shot data.
        /// </summary>
        private SwingCatHandler _swingCatHandler;

        /// <summary>
        /// Chosen in InitializeSystem from the sport type (GolfShot for golf, MultiSportShot
        /// otherwise) or passed to the lite constructor. It selects the shot calculation in
        /// SendShotMessage and SendShotUpdateMessage.
        /// </summary>
        private TrackingCalculationMode _trackingCalculationMode;

        /// <summary>
        /// Tracks result of the current shot as computed in SendShotMessage; the golf update
        /// calculation copies it as the base for the camera update.
        /// </summary>
        private ShotMessage _trackShotMessage;
        /// <summary>
        /// The first camera update of the current shot, after calculation.
        /// </summary>
        private ShotMessage _cameraShotMessage;
        /// <summary>
        /// Groups the tracks message, the raw and calculated camera updates and the shot-complete
        /// message of one shot. Replaced on each StartWaitForShot and on each tracks shot, unless a
        /// camera update that arrived early is parked in it.
        /// </summary>
        private FullShotMessage _fullShotMessage;

        private Dsp2Handler _dsp2Handler;
        private ValnolorHandler _valnoLorHandler;
        private LinescanHandler _linescanHandler;
        private LaunchMonitorHandler _launchMonitorHandler;
        private Ion2Handler _ion2Handler;
        private Ion3Handler _ion3Handler;
        /// <summary>
        /// The Ion handler most recently set by InitializeCamera. IonBallStatusChanged reads its
        /// handedness, and SetCameraHandler passes it on to the tracks handler.
        /// </summary>
        private ISwingHandler _cameraHandler;
        /// <summary>
        /// Cloud shots used in simulation mode. ReceiveFakeShotDataFromCloud replaces the whole
        /// list, and PullNextMessageInShotQueue reads it in order.
        /// </summary>
        private List<ShotMessage> _simModeShotMessages;

        /// <summary>
        /// _tracks and _camera record which handlers are active and drive the switches throughout
        /// this class. ResetSystemToFresh and the force-shutdown paths set them back to None.
        /// </summary>
        private ShotDetectionType _tracks;
        private SwingDetectionType _camera;

        /// <summary>
        /// 0 means not initialized, 1 initializing and 2 initialized, as set by InitializeSystem
        /// and ResetSystemToFresh. StartWaitingForShotTask waits for 2.
        /// </summary>
        private int _systemState;
        /// <summary>
        /// Copied from InitializeSystem's camUsed. In InitializeCamera, 1 forces the ion2 handler
        /// and 2 the ion3 handler; 0 or any other value leaves the IonDevice setting in charge.
        /// </summary>
        private int _forceCamera;
        /// <summary>
        /// Cloud session id set through UpdateCurrentGameSession and sent with each cloud shot.
        /// LogGameSession substitutes it into sessions that carry a different id, and clears it
        /// when a session ends.
        /// </summary>
        private int _currentSessionId;
        /// <summary>
        /// Cloud record id for the current shot, set by UpdateShotDatabaseId and sent with the full
        /// shot in ShotCompleteMessageReceived. It is reset to 0 there and on each
        /// StartWaitForShot.
        /// </summary>
        private int _curShotCloudId;
        /// <summary>
        /// Offset of the ball from the target line, as reported with the last OneBallDetected
        /// camera status. It is reset to 0 when an Ion camera starts or stops waiting, and it is
        /// added into CurrentCamLineOffset.
        /// </summary>
        private double _camLineOffset;

        /// <summary>
        /// When true, the next successful start in StartWaitingForShotTask clears the stat viewer
        /// display once. InitializeSystem, ResetSystemToFresh and the startnewsession command set
        /// it again.
        /// </summary>
        private bool _firstStartTrackingCalled = true;
        /// <summary>
        /// Result of the stage 1 configuration sync; InitializeSystem refuses to run while it is
        /// false.
        /// </summary>
        private bool _readyToInitialize;
        private bool _liteMode;
        /// <summary>
        /// Remembers that a client asked for tracking, so InitializeSystem can arm once
        /// initialization finishes and StopWaitForShot can re-arm. It is cleared when a tracks shot
        /// arrives or by a forced stop.
        /// </summary>
        private bool _startTrackingCommandReceived;
        private bool _cameraInitialized;
        private bool _isInIonPuttingMode;
        /// <summary>
        /// _firstPassCamData, _trackMessageSent and _updateMessageReady keep each shot's messages
        /// in order. Only the first camera update per shot is processed, ball-status broadcasts
        /// stop once the tracks message has gone out, and a camera update that arrives before the
        /// tracks message is held until that message is sent.
        /// </summary>
        private bool _firstPassCamData;
        private bool _trackMessageSent;
        private bool _updateMessageReady;
        /// <summary>
        /// One flag per communications server, set through SetServerStartupStatus; the startup
        /// toast appears only when all three are true.
        /// </summary>
        private bool _serverStartGood;
        private bool _fileServerStartGood;
        private bool _managedGamesServerStartGood;
        private bool _currentPlayerRightHanded = true;
        /// <summary>
        /// Read from the main form's setting when DSP tracks are initialized. When true,
        /// initialization, arming, stopping and shutdown of DSP tracks go to the valnolor handler
        /// instead of the dsp2 handler.
        /// </summary>
        private bool _useValnoLorDirectionDspConnection;
        /// <summary>
        /// When true, the camera is not needed for a good initialization, and InitializeCamera
        /// installs the placeholder Ion2 handler, which is never initialized. Non-golf sports force
        /// this on.
        /// </summary>
        private bool _tracksOnly;
        /// <summary>
        /// _internalTesting, _launchSwingViewer, _camUsed and _processName keep the last
        /// InitializeSystem arguments so InitializeSystemAfterFileResyncCall can repeat the call.
        /// </summary>
        private bool _internalTesting;
        private bool _launchSwingViewer;
        /// <summary>
        /// Set during the stage 1 sync when a nonzero UpdateMessageFallbackDelay is configured;
        /// InitializeCamera then copies the delay onto the ion3 handler.
        /// </summary>
        private bool _useUpdateMessageValue;

        private int _camUsed;
        /// <summary>
        /// Set together with _autoEifFilePath by SetLiteEIFMode. When true, shot completion
        /// broadcasts that fixed file path instead of asking the ion3 handler for one.
        /// </summary>
        private bool _sendAutoEifMessage;
        /// <summary>
        /// Index of the next cloud shot that PullNextMessageInShotQueue hands out; each
        /// PullRandomShotFromCloud in simulation mode resets it to 0.
        /// </summary>
        private int _currentSimModeShotMessage;

        /// <summary>
        /// OR of _internalTestingMode, _ion3DebuggingMode, _messageDebugging and
        /// _internalDebugging, recomputed by SetDebuggingMode.
        /// </summary>
        private bool _debuggingMode;
        private bool _internalTestingMode;
        private bool _ion3DebuggingMode;
        private bool _messageDebugging;
        private bool _internalDebugging;

        private string _ionCamName = "None";

        private string _processName = "";
        private string _autoEifFilePath = "";
        /// <summary>
        /// Stops StartWaitForShot from starting more than one polling task while waiting is not
        /// allowed.
        /// </summary>
        private bool _waitForShotCallQueued;
        
        /// <summary>
        /// Set when the tracks handler initializes, and cleared on disconnect, forced shutdown or
        /// reset. The camera's state is kept separately in _cameraInitialized.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Decided in InitializeSystem from the main form checkbox and
        /// FileHelper.ValidateIon3SimModeAvailable. It switches arming to the simulation tasks and
        /// is passed to the handlers when they initialize.
        /// </summary>
        public bool IsInSimulationMode { get; private set; }
        /// <summary>
        /// Gate checked by StartWaitForShot; while it is false, arming is put off to a polling
        /// task. Shot completion, TriggerEIFSaveSequence and a non-simulation StopWaitForShot set
        /// it back to true.
        /// </summary>
        public bool IsWaitingForShotAllowed { get; set; } = true;
        /// <summary>
        /// Set to false when StartWaitForShot is called on an initialized system, and to true by
        /// StopWaitForShot outside simulation. The deferred-arm task gives up when it finds this
        /// true.
        /// </summary>
        public bool IsTrackingWaitingStopped { get; set; } = true;

        /// <summary>
        /// True only when the active tracks handler is waiting and, for an Ion2 or Ion3 camera,
        /// that camera handler is waiting too. Dummy tracks count as waiting. So with Dummy tracks
        /// and no Ion camera this is always true, and StartWaitForShot reports that it is already
        /// waiting. A None or unknown tracks type gives false.
        /// </summary>
        public bool IsWaitingForShot
        {
            get
            {
                bool isStarted = false;
                switch (_tracks)
                {
                    // For DSP, the dsp2 handler is checked first and the valnolor handler is used
                    // only when no dsp2 handler exists.
                    case ShotDetectionType.Dsp:
                        if (_dsp2Handler != null)
                        {
                            isStarted = _dsp2Handler.IsWaitingForShot;
                        }
                        else if (_valnoLorHandler != null)
                        {
                            isStarted = _valnoLorHandler.IsWaitingForShot;
                        }
                        break;
                    case ShotDetectionType.Linescan:
                        if (_linescanHandler != null)
                        {
                            isStarted = _linescanHandler.IsWaitingForShot;
                        }
                        break;
                    case ShotDetectionType.Dummy:
                        isStarted = true;
                        break;
                    case ShotDetectionType.LaunchMonitor:
                        if (_launchMonitorHandler != null)
                        {
                            isStarted = _launchMonitorHandler.IsWaitingForShot;
                        }
                        break;
                    default:
                        isStarted = false;
                        break;
                }

                if (isStarted)
                {
                    // Other camera types, including None, leave the tracks result unchanged.
                    switch (_camera)
                    {
                        case SwingDetectionType.Ion2:
                            isStarted = (_ion2Handler != null && _ion2Handler.IsWaitingForShot);
                            break;
                        case SwingDetectionType.Ion3:
                            isStarted = (_ion3Handler != null && _ion3Handler.IsWaitingForShot);
                            break;                            
                    }
                }

                return isStarted;
            }
        }

        public bool UseIon3VideoPlayback { get; set; }

        /// <summary>
        /// Read from TortaNexSettings on each access, so replacing the settings object in
        /// SyncConfigFiles or SetSimModelFromTortaNexLite also changes the tracking configuration.
        /// </summary>
        public TrackingConfiguration TrackingConfiguration => TortaNexSettings.TrackingConfig;

        public TortaNexSettings TortaNexSettings { get; set; }

        /// <summary>
        /// Negates the configured centerline offset for a player who is not right-handed, then adds
        /// the last camera offset. Example: CenterlineOffset 3, a left-handed player and
        /// _camLineOffset 1.5 give -3 + 1.5 = -1.5. CheckPlayerRightHanded reports false when no
        /// Ion camera is active, so the centerline part is negated then too.
        /// </summary>
        public double CurrentCamLineOffset
        {
            get
            {
                double lineOffset = TrackingConfiguration.CenterlineOffset;
                
                if (!CheckPlayerRightHanded())
                {
                    lineOffset *= -1;
                }

                lineOffset += _camLineOffset;

                return lineOffset;
            }
        }

        /// <summary>
        /// DSPTriggerEndTimestamp is stamped in DistributeShotMessage when a tracks message is
        /// broadcast.
        /// </summary>
        public long DSPTriggerStartTimestamp { get; set; }
        public long DSPTriggerEndTimestamp { get; set; }
        /// <summary>
        /// Running shot id, incremented by CalculateGolfShot for each golf tracks shot and written
        /// into that shot's ShotID.
        /// </summary>
        public int SetCurrentShotId { get; set; }

        /// <summary>
        /// Set while a cloud shot request is in flight so PullRandomShotFromCloud does not start
        /// another; ReceiveFakeShotDataFromCloud clears it.
        /// </summary>
        public bool PullingShotDataFromCloud { get; set; } = false;

        public bool IsGolfGameConnected { get; set; }
        /// <summary>
        /// Re-entry guard for DisconnectSystem. It is set for the length of one disconnect and
        /// cleared afterwards, including after an exception.
        /// </summary>
        public bool IsShuttingDown { get; private set; } = false;




        //  Constructor
        public FullSystemInterface(IServiceProvider serviceProvider,
            ILogger<FullSystemInterface> logger,
            MainForm mainForm,
            ISocketServer server,
            ISyslogServer syslogServer,
            TortaNexSettings tortaNexSettings, 
            IAdminDashboardClient adminDashboardClient, 
            HardwareHelper hardwareHelper)
        {
            // Full mode keeps the injected services and then, still inside the constructor, builds
            // the license store and runs authentication. That runs the stage 1 configuration sync
            // synchronously before the constructor returns.
            _serviceProvider = serviceProvider;
            _logger = logger;
            _mainForm = mainForm;
            _server = server;
            _syslogServer = syslogServer;
            _adminDashboardClient = adminDashboardClient;
            _hardwareHelper = hardwareHelper;
            TortaNexSettings = tortaNexSettings;

            _logger.LogTrace("Establishing db connection");
            _gameAuthSql = new GameLicenseSql();

            _logger.LogTrace("Authenticating with the cloud");
            AuthenticateWithServer();
        }

        //  Constructor
        public FullSystemInterface(IServiceProvider serviceProvider,
            ILogger<FullSystemInterface> logger,
            FormLite formLite,
            ISocketServer server,
            ISyslogServer syslogServer,
            TortaNexSettings tortaNexSettings, 
            IAdminDashboardClient adminDashboardClient, 
            HardwareHelper hardwareHelper, 
            TrackingCalculationMode trackingCalculationMode)
        {
            // Lite mode creates no license store, runs no authentication and resolves no managed
            // games. It only starts the server, and InitializeSystem later refuses to touch
            // tracking hardware.
            _serviceProvider = serviceProvider;
            _logger = logger;
            _formLite = formLite;
            _server = server;
            _syslogServer = syslogServer;
            _adminDashboardClient = adminDashboardClient;
            _hardwareHelper = hardwareHelper;
            _trackingCalculationMode = trackingCalculationMode;
            TortaNexSettings = tortaNexSettings;

            LiteModeSetup();
        }

        //  Public Methods
        public bool InitializeSystem(bool tracksOnly, 
            bool internalTesting, 
            bool launchSwingViewer = false,
            int camUsed = 0, 
            string processName = "", 
            GameType gameType = GameType.Golf)
        {
            // ConvertGameType is applied first because the sport type it sets decides the
            // calculation mode and whether tracks-only is forced. Example: any non-golf game sets
            // MultiSportShot and _tracksOnly true, even when the caller passed tracksOnly false.
            TortaNexSettings.ConvertGameType(gameType);

            if (TortaNexSettings.SportTargetType != GameType.Golf)
            {
                _trackingCalculationMode = TrackingCalculationMode.MultiSportShot;
                _tracksOnly = true;
            }
            else
            {
                _trackingCalculationMode = TrackingCalculationMode.GolfShot;
                _tracksOnly = tracksOnly;
            }

            // The arguments are stored before the lite and readiness checks, so
            // InitializeSystemAfterFileResyncCall can replay them later.
            _internalTesting = internalTesting;
            _launchSwingViewer = launchSwingViewer;
            _camUsed = camUsed;
            _processName = processName;
            var errorCode = 0;

            // Lite mode returns here, so nothing below, including the form updates, runs without a
            // main form.
            if (_liteMode)
            {
                _logger.LogInformation("System is in \"Lite\" mode. Will not initialize tracking hardware.");
                return false;
            }

            // Simulation mode needs both the checkbox and the Ion3 sim-mode files. The first batch
            // of cloud shots is requested right away, so it can arrive while the hardware
            // initializes.
            if (_mainForm != null)
            {
                IsInSimulationMode = _mainForm.CheckUseSimulationTestMode_CB();

                if (!FileHelper.ValidateIon3SimModeAvailable())
                {
                    IsInSimulationMode = false;
                }

                if (IsInSimulationMode)
                {
                    PullRandomShotFromCloud();
                }
            }

            // _readyToInitialize comes from the stage 1 sync, so failed or outdated configuration
            // stops here.
            if (!_readyToInitialize)
            {
                _logger.LogInformation("System is not ready to be initialized. Please refer to the Error Log for more information");
                return false;
            }

            // The camera override is taken from this call, and the first-start flag is set again
            // so the viewer is cleared after this initialization.
            _systemState = 0;
            _forceCamera = camUsed;
            _firstStartTrackingCalled = true;

            SetInternalTestingMode(internalTesting);

            // A repeat call on an initialized system only restores state 2 and returns false, so a
            // false result does not by itself mean initialization failed.
            if (IsInitialized)
            {
                _logger.LogInformation("System already initialized");
                _systemState = 2;
                return false;
            }
            
            _logger.LogInformation("Initializing system...");
            // State 1 marks initialization in progress; StartWaitingForShotTask keeps polling
            // while the state is not 2.
            _systemState = 1;

            var trackInitSuccess = false;
            var ionInitSuccess = false;
            var initGood = false;
            
            try
            {
                if (!IsInitialized)
                {
                    trackInitSuccess = InitializeTrackingSystem();
                }

                // The camera is tried only after the tracks succeed, because SetCameraHandler
                // inside InitializeCamera passes the camera handler to the tracks handler that now
                // exists. A camera failure is logged and does not fail a tracks-only setup.
                if (trackInitSuccess)
                {
                    if (!_cameraInitialized)
                    {
                        ionInitSuccess = InitializeCamera(_tracksOnly);

                        if (!ionInitSuccess)
                        {
                            _logger.LogDebug($"{_ionCamName} failed to initialize. Using {_tracksUsedName} only.");
                        }
                    }
                }
                else
                {
                    _logger.LogInformation("Failed to initialize system");
                    errorCode = 1;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while initializing the tracking system. Details: {@Exception}", ex.GetType(), ex);
            }

            // Example: tracks good and camera failed gives true in tracks-only mode and false
            // otherwise. An exception above leaves the two flags at whatever they had reached.
            initGood = _tracksOnly ? trackInitSuccess : trackInitSuccess && ionInitSuccess;

            //send initialized status to clients
            _server.Broadcast(JsonConvert.SerializeObject(new StandardMessage("response", initGood ? "good" : "error", "initialize")), true);
            
            var logMessage = "";
            var statusMessage = "";

            if (initGood)
            {                
                logMessage = $"System initialized. Configuration: Tracking = {_tracksUsedName}, Ion = {_ionCamName}";
                statusMessage = "Initialized";

                if (!_liteMode)
                {
                    _managedGames?.UpdateBoothDataToManagedGames();
                }                

                _systemState = 2;
            }
            else
            {
                // The error code is 1 when the tracks handler reported failure, and 0 when the
                // camera failed or an exception was caught.
                _server.Broadcast(JsonConvert.SerializeObject(new StandardMessage("error", "Failed to initialize tracking system.", errorCode.ToString())), true);
                _systemState = 0;
                statusMessage = "Not Initialized";
                logMessage = _tracksOnly ? "Failed to initialize tracking system." : "Failed to initialize tracking system or camera.";
            }
            
            if (!_liteMode)
            {
                // When this runs off the UI thread, form updates are posted with BeginInvoke. The
                // posted delegate may run after this method has returned.
                if (_mainForm.InvokeRequired)
                {
                    _mainForm.BeginInvoke((MethodInvoker) delegate
                    {
                        _mainForm.UpdateStatus(statusMessage);
                        _mainForm.DisableButtons(false, false);
                        _mainForm.UpdateTrackingMode(_tracks == ShotDetectionType.Dsp ? "DSP" : "Linescan");
                        _mainForm.SetInitialized(initGood);
                    });
                }
                else
                {
                    _mainForm.UpdateStatus(statusMessage);
                    _mainForm.DisableButtons(false, false);
                    _mainForm.UpdateTrackingMode(_tracks == ShotDetectionType.Dsp ? "DSP" : "Linescan");
                    _mainForm.SetInitialized(initGood);
                }
            }
            
            _logger.LogInformation(logMessage);

            // A tracking start that a client sent before initialization finished is acted on here;
            // internal testing also arms straight away.
            if (_startTrackingCommandReceived)
            {
                StartWaitForShot();
            }

            if (internalTesting)
            {
                StartWaitForShot();
            }

            return initGood;
        }

        /// <summary>
        /// Stops and releases the active tracks and camera handlers, resets shared state and the
        /// form, and optionally stops the servers and closes the application. A call made while a
        /// disconnect is already running does nothing.
        /// </summary>
        public void DisconnectSystem(bool shutdownSystem, bool shutdownApplication)
        {
            try
            {
                if (!IsShuttingDown)
                {
                    IsShuttingDown = true;
                    // In lite mode no hardware is touched; only the optional application close
                    // below still runs.
                    if (_liteMode)
                    {
                        _logger.LogInformation("System is in \"Lite\" mode. Will not attempt to disconnect tracking hardware.");
                    }
                    else
                    {
                        _logger.LogInformation("Disconnecting the tracking system");

                        // LaunchMonitor tracks have no case here, but ResetSystemToFresh below
                        // still clears IsInitialized and sets tracking to None.
                        switch (_tracks)
                        {
                            case ShotDetectionType.Dsp:
                                _logger.LogDebug("Shutting down the valnolor/dsp handler");
                                if (_useValnoLorDirectionDspConnection)
                                {
                                    if (_valnoLorHandler != null)
                                    {
                                        _valnoLorHandler.StopWaitingForShot();

                                        if (_valnoLorHandler.Shutdown())
                                        {
                                            IsInitialized = false;
                                            _valnoLorHandler.Dispose();
                                            _valnoLorHandler = null;
                                            _logger.LogDebug("The valnolor handler has been shutdown");
                                        }
                                        else
                                        {
                                            _logger.LogWarning("An error occurred while shutting down the valnolor handler");
                                        }
                                    }
                                }
                                else
                                {
                                    if (_dsp2Handler != null)
                                    {
                                        _dsp2Handler.StopWaitingForShot();
                                        // Handlers are detached before Shutdown so a shot raised
                                        // while the handler stops is not processed.
                                        _dsp2Handler.ShotDataReceived -= ShotDataReceived;

                                        if (_dsp2Handler.Shutdown())
                                        {
                                            IsInitialized = false;
                                            _dsp2Handler.Dispose();
                                            _dsp2Handler = null;
                                            _logger.LogDebug("The dsp2 handler has been shutdown");
                                        }
                                        else
                                        {
                                            _logger.LogWarning("An error occurred while shutting down the dsp2 handler");
                                        }
                                    }
                                    else
                                    {
                                        // With no dsp2 handler there is nothing to stop, so the
                                        // system is only marked uninitialized.
                                        IsInitialized = false;
                                    }
                                }

                                break;
                            case ShotDetectionType.Linescan:
                                _logger.LogDebug("Shutting down the linescan handler");

                                // Linescan shutdown has its own try block, so an exception there
                                // does not skip the camera shutdown below.
                                try
                                {
                                    if (_linescanHandler != null)
                                    {
                                        _linescanHandler.StopWaitingForShot();
                                        _linescanHandler.ShotDataReceived -= ShotDataReceived;

                                        if (_linescanHandler.Shutdown())
                                        {
                                            IsInitialized = false;
                                            _logger.LogDebug("The linescan handler has been shutdown");
                                        }
                                        else
                                        {
                                            _logger.LogWarning("An error occurred while shutting down the linescan handler");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError("A(n) {ExceptionType} was caught while disconnecting the linescan system. Details: {@Exception}", ex.GetType(), ex);
                                }
                                break;
                            case ShotDetectionType.Dummy:
                                IsInitialized = false;
                                _logger.LogDebug("Dummy tracks shutdown");
                                break;
                        }

                        // The camera is shut down after the tracks. Each camera branch catches its
                        // own exceptions, so the reset and form updates below still run.
                        switch (_camera)
                        {
                            case SwingDetectionType.Ion2:
                                _logger.LogDebug("Shutting down the ion2 handler");

                                if (_ion2Handler != null)
                                {
                                    try
                                    {
                                        _ion2Handler.ShotUpdateDataReceived -= ShotDataReceived;
                                        _ion2Handler.BallStatusChanged -= IonBallStatusChanged;

                                        if (!_ion2Handler.Shutdown())
                                        {
                                            _cameraInitialized = false;
                                            _ion2Handler.Dispose();
                                            _ion2Handler = null;
                                            _logger.LogDebug("The ion2 handler has been shutdown");
                                        }
                                        else
                                        {
                                            _logger.LogWarning("An error occurred while shutting down the ion2 handler");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError("A(n) {ExceptionType} was caught while disconnecting the ion (ion2) camera(s). Details: {@Exception}", ex.GetType(), ex);
                                    }
                                }

                                break;
                            case SwingDetectionType.Ion3:
                                _logger.LogDebug("Shutting down the ion3 handler");

                                if (_ion3Handler != null)
                                {
                                    try
                                    {
                                        _ion3Handler.ShotUpdateDataReceived -= ShotDataReceived;
                                        _ion3Handler.BallStatusChanged -= IonBallStatusChanged;
                                        _ion3Handler.HardwareExceptionThrown -= CameraHardwareException;

                                        if (!_ion3Handler.Shutdown())
                                        {
                                            _cameraInitialized = false;
                                            _ion3Handler.Dispose();
                                            _ion3Handler = null;
                                            _logger.LogDebug("The ion3 handler has been shutdown");
                                        }
                                        else
                                        {
                                            _logger.LogWarning("An error occurred while shutting down the ion3 handler");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError("A(n) {ExceptionType} was caught while disconnecting the ion (ion3) camera(s). Details: {@Exception}", ex.GetType(), ex);
                                    }
                                }

                                break;
                        }

                        ResetSystemToFresh();

                        if (_mainForm != null)
                        {
                            if (_mainForm.InvokeRequired)
                            {
                                _mainForm.BeginInvoke((MethodInvoker) delegate
                                {
                                    _mainForm.UpdateStatus("Standby");
                                    _mainForm.UpdateBallStatus("None");
                                    _mainForm.DisableButtons(false, false);
                                    _mainForm.SetInitialized(false);
                                    _mainForm.SetArmed(false);
                                });
                            }
                            else
                            {
                                _mainForm.UpdateStatus("Standby");
                                _mainForm.UpdateBallStatus("None");
                                _mainForm.DisableButtons(false, false);
                                _mainForm.SetInitialized(false);
                                _mainForm.SetArmed(false);
                            }
                        }

                        _logger.LogInformation("The tracking system has been disconnected");
                        // Internal testing mode is switched off after a hardware disconnect, so a
                        // later InitializeSystem starts without it unless asked.
                        SetInternalTestingMode(false);

                        // Only a full system shutdown stops the socket server and the
                        // managed-games watcher; a plain disconnect keeps clients connected while
                        // the hardware is re-initialized.
                        if (shutdownSystem)
                        {
                            if (_server != null)
                            {
                                _server.StopServer();
                            }

                            if (_managedGames != null)
                            {
                                _managedGames.StopWatchingForGames();
                            }
                        }
                    }
                    
                    IsShuttingDown = false;

                    // Closing goes through the main form, so it has no effect in lite mode.
                    if (shutdownApplication)
                    {
                        CloseApplication(false, "FSI - DisconnectSystem(shutdownApplication = true)");
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the guard is released so a later disconnect can try again; the
                // hardware may then be only partly shut down.
                _logger.LogError("A(n) {ExceptionType} was caught while disconnecting the tracking system. Details: {@Exception}", ex.GetType(), ex);
                IsShuttingDown = false;
            }
        }

        /// <summary>
        /// Shuts down one handler chosen by item code. Unlike DisconnectSystem, it sets the
        /// matching _tracks or _camera to None, and resets _forceCamera for cameras. It does not
        /// call ResetSystemToFresh, update the form or touch the servers.
        /// </summary>
        public void ForceShutdownOfSystem(int item)
        {
            _logger.LogTrace("ForceShutdownOfSystem called with the following args: [item: {Item}]", item);

            // Item codes: 0 is DSP (valnolor or dsp2), 1 is Ion2, 2 is Ion3 and 3 is linescan. Any
            // other value does nothing.
            switch (item)
            {
                case 0:
                    _logger.LogDebug("Forcing the shutdown of the valnolor/dsp handler");
                    if (_useValnoLorDirectionDspConnection)
                    {
                        _logger.LogDebug("Forcing the shutdown of the valnolor handler");
                        if (_valnoLorHandler != null)
                        {
                            if (!_valnoLorHandler.Shutdown())
                            {
                                IsInitialized = false;
                                _tracks = ShotDetectionType.None;
                                _valnoLorHandler.Dispose();
                                _valnoLorHandler = null;
                                _logger.LogDebug("The valnolor handler has been shutdown");
                            }
                            else
                            {
                                _logger.LogWarning("An error occurred while shutting down the valnolor handler");
                                _logger.LogDebug("An error occurred while shutting down the valnolor handler");
                            }
                        }
                        else
                        {
                            _logger.LogWarning("The valnolor handler could not be found while forcing a shutdown");
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Forcing the shutdown of the dsp2 handler");
                        if (_dsp2Handler != null)
                        {
                            _dsp2Handler.StopWaitingForShot();
                            _dsp2Handler.ShotDataReceived -= ShotDataReceived;

                            if (!_dsp2Handler.Shutdown())
                            {
                                IsInitialized = false;
                                _tracks = ShotDetectionType.None;
                                _dsp2Handler.Dispose();
                                _dsp2Handler = null;
                                _logger.LogDebug("The dsp2 handler has been shutdown");
                            }
                            else
                            {
                                _logger.LogWarning("An error occurred while shutting down the dsp2 handler");
                                _logger.LogDebug("An error occurred while shutting down the dsp2 handler");
                            }
                        }
                        else
                        {
                            _logger.LogWarning("The dsp2 handler could not be found while forcing a shutdown");
                        }
                    }

                    break;
                case 1:
                    _logger.LogDebug("Forcing the shutdown of the ion2 handler");
                    if (_ion2Handler != null)
                    {
                        
                        _ion2Handler.ShotUpdateDataReceived -= ShotDataReceived;
                        _ion2Handler.BallStatusChanged -= IonBallStatusChanged;

                        if (!_ion2Handler.Shutdown())
                        {
                            _cameraInitialized = false;
                            _camera = SwingDetectionType.None;
                            _forceCamera = 0;
                            _ion2Handler.Dispose();
                            _ion2Handler = null;
                            _logger.LogDebug("The ion2 handler has been shutdown");
                        }
                        else
                        {
                            _logger.LogWarning("An error occurred while shutting down the ion2 handler");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("The ion2 handler could not be found while forcing a shutdown");
                        _logger.LogInformation("The ion2 handler could not be found while forcing a shutdown");
                    }

                    break;
                case 2:
                    _logger.LogDebug("Forcing a shutdown of the ion3 handler");
                    if (_ion3Handler != null)
                    {
                        _ion3Handler.ShotUpdateDataReceived -= ShotDataReceived;
                        _ion3Handler.BallStatusChanged -= IonBallStatusChanged;
                        _ion3Handler.HardwareExceptionThrown -= CameraHardwareException;

                        if (!_ion3Handler.Shutdown())
                        {
                            _cameraInitialized = false;
                            _camera = SwingDetectionType.None;
                            _forceCamera = 0;
                            _ion3Handler.Dispose();
                            _ion3Handler = null;
                            _logger.LogDebug("The ion3 handler has been shutdown");
                        }
                        else
                        {
                            _logger.LogWarning("An error occurred while shutting down the ion3 handler");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("The ion3 handler could not be found while forcing a shutdown");
                    }

                    break;
                case 3:
                    _logger.LogDebug("Forcing a shutdown of the linescan handler");
                    if (_linescanHandler != null)
                    {
                        _linescanHandler.StopWaitingForShot();
                        _linescanHandler.ShotDataReceived -= ShotDataReceived;

                        if (!_linescanHandler.Shutdown())
                        {
                            IsInitialized = false;
                            _tracks = ShotDetectionType.None;
                            _linescanHandler = null;
                            _logger.LogDebug("The linescan handler has been shutdown");
                        }
                        else
                        {
                            _logger.LogWarning("An error occurred while shutting down the linescan handler");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("The linescan handler could not be found while forcing a shutdown");
                    }

                    break;
            }
        }

        /// <summary>
        /// Shuts down the active tracks and camera handlers through ForceShutdownOfSystem with the
        /// matching item codes. Nothing here re-initializes, and Dummy or LaunchMonitor tracks are
        /// left as they are. The failure source appears only in the logs.
        /// </summary>
        public void ForceFullReconnectionOfSystem(string failureSource)
        {
            _logger.LogTrace("ForceFullReconnectionOfSystem called with the following args: [failureSource: {FailureSource}]", failureSource);

            _logger.LogError($"Forcing a full reconnection of the system due to a failure from {failureSource}");

            if (_tracks == ShotDetectionType.Dsp)
            {
                ForceShutdownOfSystem(0);
            }
            else if (_tracks == ShotDetectionType.Linescan)
            {
                ForceShutdownOfSystem(3);
            }

            if (_camera == SwingDetectionType.Ion2)
            {
                ForceShutdownOfSystem(1);
            }
            else if (_camera == SwingDetectionType.Ion3)
            {
                ForceShutdownOfSystem(2);
            }
        }

        /// <summary>
        /// authStage 1 reloads and validates the settings, and 2 pushes booth data and game lists
        /// to managed games. Stage 3 enters the stage 1 block, which returns, so the stage 2 block
        /// runs only for 2. Any other value returns false. With shutdownIfRunning, a running system
        /// is disconnected first; only the stage 1 block re-initializes it.
        /// </summary>
        public bool SyncConfigFiles(int authStage, bool shutdownIfRunning = false)
        {
            _logger.LogTrace("SyncConfigFiles called with the following args: [authStage: {AuthStage}, shutdownIfRunning: {ShutdownIfRunning}]", authStage, shutdownIfRunning);

            try
            {
                var softwareRequirements = new List<SoftwareVersionCheckData>();
                var trackingFilesGood = true;
                var simFilesGood = true;

                var wasInitialized = false;

                if (shutdownIfRunning)
                {
                    wasInitialized = IsInitialized;
                    DisconnectSystem(false, false);
                }

                //Authentication Stage 1 config updates - 
                //tracking config file, sim config file
                if (authStage == 1 || authStage == 3)
                {
                    //Sim config load
                    TortaNexSettings = _serviceProvider.GetService<TortaNexSettings>();

                    _logger.LogInformation("Loading sim settings");
                    // Populate's result sets simFilesGood; a false result later forces this
                    // method's return value to false as well.
                    simFilesGood = TortaNexSettings.Populate();

                    // A nonzero fallback delay is remembered so InitializeCamera can copy it onto
                    // the ion3 handler; zero sets nothing here.
                    if (TortaNexSettings.UpdateMessageFallbackDelay != 0)
                    {
                        _logger.LogDebug("UpdateMessageFallbackDelay submitted. New value: " + TortaNexSettings.UpdateMessageFallbackDelay);
                        _useUpdateMessageValue = true;
                    }

                    // Only ion3 and ion2.5 devices get a minimum version check; for any other
                    // device trackingFilesGood stays true. On failure, GetVersionInfo(1) supplies
                    // the entry shown in the outdated-versions dialog.
                    if (TortaNexSettings.IonDevice.ToLower() == "ion3" || TortaNexSettings.IonDevice.ToLower() == "ion2.5")
                    {
                        trackingFilesGood = TortaNexSettings.ValidateIon3MinimumVersion();

                        if (!trackingFilesGood)
                        {
                            var scd = TortaNexSettings.GetVersionInfo(1);
                            softwareRequirements.Add(scd);
                        }
                    }

                    // Example: the version check passes but Populate fails. That gives false here,
                    // which blocks InitializeSystem, and the method returns false.
                    _readyToInitialize = trackingFilesGood && simFilesGood;

                    if (!trackingFilesGood && _mainForm != null)
                    {
                        _mainForm.DisplayOutdatedVersionsDialog(softwareRequirements);
                    }

                    if (!simFilesGood)
                    {
                        trackingFilesGood = false;
                    }


                    // Re-initialization uses the arguments saved by the previous InitializeSystem
                    // call.
                    if (shutdownIfRunning && wasInitialized)
                    {
                        InitializeSystemAfterFileResyncCall();
                    }

                    if (_mainForm != null)
                    {
                        _mainForm.UpdateForcedArmedTriggerToggles();
                    }

                    // Hardware info is sent on a background task, so the sync does not wait on the
                    // cloud.
                    Task.Run(() =>
                    {
                        RetrieveHardwareInfo();
                    });

                    return trackingFilesGood;
                }

                // This stage needs _managedGames, which exists only after ValidateConnection. A
                // null reference here is caught below, which clears _readyToInitialize.
                if (authStage == 2 || authStage == 3)
                {
                    _managedGames.UpdateBoothDataToManagedGames();
                    _managedGames.UpdateManagedGameList();
                    // Target 0 sends the booth data to every client.
                    SendBoothDataMessage(0);

                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while synchronizing configuration files. Details: {@Exception}", ex.GetType(), ex);
                // Any failure blocks initialization until a later sync succeeds.
                _readyToInitialize = false;
                return false;
            }

            return false;
        }

        /// <summary>
        /// targetClient 0 broadcasts the booth data to all clients. Any other value sends it to
        /// that client id only, which is how the boothdata command answers whoever asked. Nothing
        /// is sent without a server.
        /// </summary>
        public void SendBoothDataMessage(int targetClient)
        {
            var smsg = JsonConvert.SerializeObject(new SimBoothDataMessage(TrackingConfiguration, TortaNexSettings));
            if (targetClient == 0)
            {
                if (_server != null)
                {
                    _server.Broadcast(smsg, false);
                }
            }
            else
            {
                if (_server != null)
                {
                    _server.DirectMessage(targetClient, smsg, false);
                }
            }
        }

        /// <summary>
        /// Honoured only in lite mode; in full mode the settings come from SyncConfigFiles.
        /// </summary>
        public void SetSimModelFromTortaNexLite(TortaNexSettings tortaNexSettings)
        {
            if (_liteMode)
            {
                TortaNexSettings = tortaNexSettings;
            }
        }

        /// <summary>
        /// Ignored unless the ion3 handler exists and has initialized.
        /// </summary>
        public void SetIon3Led(bool on)
        {
            if (_ion3Handler != null && _ion3Handler.IsInitialized)
            {
                _ion3Handler.SetLEDState(on);
            }
        }

        /// <summary>
        /// Broadcasts the same ion3lasteif command that TriggerEIFSaveSequence sends, with the
        /// caller's path instead of a generated file.
        /// </summary>
        public void SendFakeEIFTest(string path)
        {
            var smsg = JsonConvert.SerializeObject(new StandardMessage("command", path, "ion3lasteif"));
            _logger.LogDebug("Force firing EIF message: " + smsg);
            _server.Broadcast(smsg, true);
        }

        /// <summary>
        /// Handles a game's shot-complete report. It decides whether an EIF save is triggered, and
        /// either way arming is allowed again. It stores the message with the current shot and, in
        /// full mode, logs the full shot to the cloud and forwards it to SwingCatHandler.
        /// </summary>
        public void ShotCompleteMessageReceived(object sender, ShotCompleteReceivedEventArgs e)
        {
            _logger.LogDebug("ShotCompleteMessage received. Starting EIF trigger process.");
            e.Message.ShowIon3PostShotScreen = true;

            // Auto-EIF mode takes precedence over the camera type. For Ion3, an EIF is built only
            // when the handler is initialized and video playback is on; otherwise, and for Ion2 or
            // no camera, arming is simply allowed again. An Ion3 type with no handler leaves
            // IsWaitingForShotAllowed unchanged.
            if (_sendAutoEifMessage)
            {
                TriggerEIFSaveSequence(e.Message);
            }
            else
            {
                switch (_camera)
                {
                    case SwingDetectionType.Ion2:
                        IsWaitingForShotAllowed = true;
                        break;
                    case SwingDetectionType.Ion3:
                        if (_ion3Handler != null)
                        {
                            if (_ion3Handler.IsInitialized && UseIon3VideoPlayback)
                            {
                                TriggerEIFSaveSequence(e.Message);
                            }
                            else
                            {
                                IsWaitingForShotAllowed = true;
                            }
                        }
                        break;
                    default:
                        IsWaitingForShotAllowed = true;
                        break;
                }
            }


            // A completion can arrive with no current shot object, so a placeholder with an empty
            // tracks message and an empty camera update is created to hold it.
            if (_fullShotMessage == null)
            {
                _fullShotMessage = new FullShotMessage { TracksMessage = new ShotMessage(), CamMessage = new ShotMessage { Type = "shotUpdateData" } };
            }
            _fullShotMessage.CompletedMessage = e.Message;

            if (!_liteMode)
            {
                _mainForm.LogShotCompleteMessage(e.Message, _fullShotMessage.CamMessage);

                // The cloud record carries the camera update rather than the tracks message, plus
                // the cloud id set for this shot through UpdateShotDatabaseId. The game id is the
                // one the server reports for the only connected game.
                var smc = new CloudShotMessage();
                smc.Type = "ShotMessageCloudFull";
                smc.SimID = TortaNexSettings.SimID;
                smc.DbID = _curShotCloudId;
                smc.GameID = _server.PullGameIdForOnlyGameConnected();
                smc.ShotMessage = _fullShotMessage.CamMessage;
                smc.CompletedMessage = e.Message;
                smc.SessionID = _currentSessionId.ToString() ?? "";

                Task.Run(() =>
                {
                    _adminDashboardClient.LogShotToCloudAsync(this, smc);
                });

                // Cleared straight away so a later completion does not reuse this shot's id.
                _curShotCloudId = 0;

                _swingCatHandler.SendShotData(_fullShotMessage.CamMessage, _fullShotMessage.CompletedMessage);
            }
            else
            {
                // ReSharper disable once UseNullPropagation
                if (_formLite != null)
                {
                    // In lite mode, only carry and total distance are shown, on the lite form.
                    _formLite.UpdateShotCompleteValues(e.Message.CarryDistance, e.Message.TotalDistance);
                }
            }
        }

        /// <summary>
        /// The broadcast runs on a background task, so the caller returns before the transfer
        /// finishes and does not see transfer errors.
        /// </summary>
        public void SendFile(string filePath, string fileName, long fileSize, FileTransferType type)
        {
            Task.Run(() =>
            {
                _server.BroadcastFile(filePath, fileName, fileSize, type);
            });
        }

        /// <summary>
        /// Sets only the flag and the label. The combined debugging state is left to
        /// SetDebuggingMode, which this method does not call.
        /// </summary>
        public void SetInternalTestingMode(bool on)
        {            
            _internalTestingMode = on;
            if (!_liteMode)
            {
                _mainForm.DisplayTestingModeLabel(on);
            }
        }

        /// <summary>
        /// Asks the ion3 handler for an EIF that clears the viewer and sends it to SwingViewer
        /// clients. Nothing happens without an ion3 handler or a server, or when the file was not
        /// written.
        /// </summary>
        public void WipeStatViewerDisplay()
        {
            if (_ion3Handler != null)
            {
                var eifPath = _ion3Handler.CompileClearUIEIF();

                if (File.Exists(eifPath))
                {
                    if (_server != null)
                    {
                        var fileSize = new FileInfo(eifPath).Length;
                        _server.BroadcastFile(eifPath, fileSize, FileTransferType.SwingViewer);
                    }
                }
            }
        }

        public void SetNodeConnected(bool conn)
        {
            _mainForm?.SetNodeConnected(conn);
        }

        /// <summary>
        /// The license store call is skipped when no store exists, as in lite mode.
        /// </summary>
        public void UpdateLicense(License license)
        {
            _logger.LogTrace("UpdateLicense called with the following args: [license: {@License}]", license);
            _gameAuthSql?.InsertLicense(license, license.DevKey);
        }

        public void UpdateLicensePack(List<License> licenses)
        {
            _gameAuthSql.InsertLicensePack(licenses);
        }

        /// <summary>
        /// Returns an empty License rather than null when there is no license store, as in lite
        /// mode.
        /// </summary>
        public License PullLicense(string key)
        {
            var license = new License();
            if (_gameAuthSql != null)
            {
                license = _gameAuthSql.PullLicense(key);
            }

            return license;
        }

        /// <summary>
        /// Example: reporting SocketServer and FileServer as true leaves the toast pending, and a
        /// later ManagedGamesServer true completes the set and shows it. Any further true report
        /// while all three stay true shows the toast again. A false report takes that server out
        /// until it reports true again.
        /// </summary>
        public void SetServerStartupStatus(ServerStartupTarget target, bool status)
        {
            switch (target)
            {
                case ServerStartupTarget.SocketServer:
                    _serverStartGood = status;
                    break;
                case ServerStartupTarget.FileServer:
                    _fileServerStartGood = status;
                    break;
                case ServerStartupTarget.ManagedGamesServer:
                    _managedGamesServerStartGood = status;
                    break;
            }

            if (_serverStartGood && _fileServerStartGood && _managedGamesServerStartGood)
            {
                _logger.LogInformation("All communications servers have started successfully");

                if (_mainForm != null)
                {
                    _mainForm.DisplayToast("System Startup Success", "System startup completed successfully. System is licensed and ready.", ToolTipIcon.Info, 5000);
                }
            }
        }

        /// <summary>
        /// Sends the text exactly as given, with no serialization, to every client.
        /// </summary>
        public void SendPureMessage(string message)
        {
            _server.Broadcast(message, true);
        }

        /// <summary>
        /// A path that does not exist leaves both the previous path and the previous mode
        /// unchanged.
        /// </summary>
        public void SetLiteEIFMode(bool triggerEIF, string fileName)
        {
            if (File.Exists(fileName))
            {
                _autoEifFilePath = fileName;
                _sendAutoEifMessage = triggerEIF;
            }
        }

        /// <summary>
        /// Closing goes through the main form, so nothing happens in lite mode.
        /// </summary>
        public void CloseApplication(bool forceHardKill, string source)
        {
            _mainForm?.ExitApp(forceHardKill);
        }

        /// <summary>
        /// The sim id is copied onto the helper first because the helper itself is what gets sent;
        /// the upload runs on a background task.
        /// </summary>
        public void RetrieveHardwareInfo()
        {
            _hardwareHelper.SimID = TortaNexSettings.SimID;
            
            Task.Run(() =>
            {
                _adminDashboardClient.SendHardwareInfoToCloud(_hardwareHelper);
            });
        }

        /// <summary>
        /// Without a form the answer is false, which selects the dsp2 handler for DSP tracks.
        /// </summary>
        public bool GetUseDirectValnoLor()
        {
            bool result = false;

            if (_mainForm != null)
            {
                result = _mainForm.GetUseValnoLorDirect();
            }

            return result;
        }

        /// <summary>
        /// Loading only resolves a Dsp2Handler from the service provider: it is not initialized and
        /// no shot event is attached. Unloading calls Shutdown but keeps the reference.
        /// </summary>
        public void TriggerDSPOnlyLoad(bool load)
        {
            if (load)
            {
                _dsp2Handler = _serviceProvider.GetRequiredService<Dsp2Handler>();
            }
            else
            {
                // ReSharper disable once UseNullPropagation
                if (_dsp2Handler != null)
                {
                    _dsp2Handler.Shutdown();
                }
            }
        }

        /// <summary>
        /// Acts only in simulation mode. The read position resets to 0 at once, before new data
        /// arrives, and no request is made while another is in flight. The request runs on a
        /// background task and passes along this instance and count.
        /// </summary>
        public void PullRandomShotFromCloud(int count = 100)
        {
            _logger.LogDebug($"Pulling shot data from database. IsInSimulationMode: {IsInSimulationMode}");

            if (IsInSimulationMode)
            {
                _currentSimModeShotMessage = 0;
                if (!PullingShotDataFromCloud)
                {
                    PullingShotDataFromCloud = true;

                    Task.Run(() => _adminDashboardClient.PullRandomShotsFromOnlineDatabase(null, count, false, IsInSimulationMode, this));
                }
            }
        }

        /// <summary>
        /// Each cloud shot is rebuilt from its speed, direction and launch angle alone, with screen
        /// position and velocity recomputed for the configured geometry. If any shot fails
        /// VerifyGoodNumbers, the whole batch is discarded and the same number of shots is
        /// requested again. An empty source passes the check and stores an empty list.
        /// </summary>
        public void ReceiveFakeShotDataFromCloud(List<ShotMessage> shotsSource)
        {
            PullingShotDataFromCloud = false;
            
            if (IsInSimulationMode)
            {
                // The old batch is dropped before verification. A rejected batch therefore leaves
                // an empty list, and PullNextMessageInShotQueue generates random shots until a
                // good batch arrives.
                _simModeShotMessages = new List<ShotMessage>();

                var reviewedShots = new List<ShotMessage>();

                var goodShots = true;
                
                foreach (var sm in shotsSource)
                {
                    var newShot = CompileShotMessage(false, sm);
                    var shotVerification = newShot.VerifyGoodNumbers(this);

                    if (!shotVerification)
                    {
                        goodShots = false;
                    }

                    reviewedShots.Add(newShot);                    
                }

                if (goodShots)
                {
                    _logger.LogDebug("Database shot ready for use.");
                    _simModeShotMessages = reviewedShots;
                }
                else
                {
                    _logger.LogDebug("Garbage data received from cloud. Requesting a new data message.");
                    PullRandomShotFromCloud(shotsSource.Count);
                }
            }
        }

        /// <summary>
        /// Outside simulation mode this returns a blank ShotMessage. Otherwise it returns a copy of
        /// the next cloud shot, so callers cannot change the stored batch. Example with 100 shots:
        /// taking shot 100 moves the index to 100, equal to the count, and a refill is requested.
        /// That request resets the index to 0, so until the refill arrives the old batch is
        /// replayed from its start. With no usable batch, a random shot is generated and data is
        /// requested if no request is pending.
        /// </summary>
        public ShotMessage PullNextMessageInShotQueue()
        {
            var result = new ShotMessage();

            if (IsInSimulationMode)
            {
                if (_simModeShotMessages != null && _currentSimModeShotMessage < _simModeShotMessages.Count)
                {
                    result = _simModeShotMessages[_currentSimModeShotMessage].DuplicateMessage();

                    _currentSimModeShotMessage++;

                    if (_currentSimModeShotMessage == _simModeShotMessages.Count)
                    {
                        PullRandomShotFromCloud();
                    }
                    
                }
                else
                {
                    result = CompileShotMessage(true);
                    _logger.LogError("Failed to retrieve shot data from the cloud. Using generated shot daa instead.");

                    if (!PullingShotDataFromCloud)
                    {
                        PullRandomShotFromCloud();
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Zero unless in simulation mode with a form.
        /// </summary>
        public int GetCurrentShotCounter()
        {
            int totalShots = 0;
            if (IsInSimulationMode && _mainForm != null)
            {
                totalShots = _mainForm.GetCurrentShotCount();
            }

            return totalShots;
        }




        /// <summary>
        /// Receives the license check result. On success it starts services in order: managed games
        /// are resolved before SyncConfigFiles(2) uses them, and the server events are attached
        /// before StartServer so early commands are handled. License and version pulls then run on
        /// background tasks. On failure, log entries are the only effect.
        /// </summary>
        public void ValidateConnection(bool valid, string errorCode = "", string stackTrace = "No stacktrace")
        {
            _logger.LogTrace("ValidateConnection called with the following args: [valid: {Valid}, errorCode: {ErrorCode}, stack: {Stack}]", valid, errorCode, stackTrace);

            if (valid)
            {
                _logger.LogInformation("Successfully authenticated system license. Starting services...");

                try
                {
                    _managedGames = _serviceProvider.GetRequiredService<ManagedGames>();
                    // ManagedGames receives references to this instance and to the main form.
                    _managedGames.Fsi = this;
                    _managedGames.Form = _mainForm;

                    _server.SystemCommandReceived += SystemCommandReceived;
                    _server.ShotCompleteReceived += ShotCompleteMessageReceived;

                    _server.StartServer("FSI - ValidateConnection", false, this);
                    SyncConfigFiles(2);

                    // Created only after the server starts; SendShotMessage and
                    // ShotCompleteMessageReceived depend on it.
                    _swingCatHandler = new SwingCatHandler(_server);

                    Task.Run(() =>
                    {
                        Task.Run(() =>
                        {
                            _adminDashboardClient.PullAllSystemLicenses(this);
                        });

                        Task.Run(() =>
                        {
                            _adminDashboardClient.PullVersionAppTargets(TortaNexSettings.SimID);
                        });
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while validating connection. Details: {@Exception}", ex.GetType(), ex);
                }
            }
            else
            {
                // Only the informational entry carries the error code.
                var errorStr = $"Failed to validate this installation with the server. Please try again or contact BriteTix Support for more help. Code: {errorCode}";
                _logger.LogError("Failed to validate this installation with the server. Please try again or contact BriteTix Support for more help.");
                _logger.LogInformation(errorStr);
            }
        }

        /// <summary>
        /// Unlike SetInternalTestingMode, this also recomputes the combined debugging state.
        /// </summary>
        public void ToggleInternalTestingMode()
        {
            _internalTestingMode = !_internalTestingMode;

            _mainForm?.DisplayTestingModeLabel(_internalTestingMode);

            SetDebuggingMode();
        }

        /// <summary>
        /// The flag flips even with no ion3 handler, but it reaches the handler and the form only
        /// when a handler exists. The combined debugging state is recomputed either way.
        /// </summary>
        public void ToggleIon3Debugging()
        {
            _ion3DebuggingMode = !_ion3DebuggingMode;
            if (_ion3Handler != null)
            {
                _ion3Handler.SetDebuggingMode(_ion3DebuggingMode);
                if (_mainForm != null)
                {
                    _mainForm.DisplayIon3DebugModeLabel(_ion3DebuggingMode);
                }
            }

            SetDebuggingMode();
        }

        /// <summary>
        /// The server's message-debugging switch follows the flag. Without a server, only the local
        /// flag and the combined state change.
        /// </summary>
        public void ToggleMessageDebugging()
        {
            _messageDebugging = !_messageDebugging;
            if (_server != null)
            {
                _server.MessageDebugging = _messageDebugging;
                if (_mainForm != null)
                {
                    _mainForm.DisplayMessageDebugging(_messageDebugging);
                }
            }

            SetDebuggingMode();
        }

        /// <summary>
        /// Same as ToggleMessageDebugging, but sets an explicit value instead of flipping it.
        /// </summary>
        public void ForceSetMessageDebugging(bool enable)
        {
            _messageDebugging = enable;
            if (_server != null)
            {
                _server.MessageDebugging = _messageDebugging;
                if (_mainForm != null)
                {
                    _mainForm.DisplayMessageDebugging(_messageDebugging);
                }
            }

            SetDebuggingMode();
        }

        public void ToggleInternalDebugging()
        {
            _internalDebugging = !_internalDebugging;

            SetDebuggingMode();
        }

        /// <summary>
        /// Broadcasts only in lite mode with a server.
        /// </summary>
        public void FireFakeLiteErrorMessage(ErrorCommMessage ecm)
        {
            if (_liteMode && _server != null)
            {
                _server.Broadcast(JsonConvert.SerializeObject(ecm), true);
            }
        }

        /// <summary>
        /// Keeps the main form's client list in step with server connections; nothing happens in
        /// lite mode.
        /// </summary>
        public void SetupNewClient(IClient c, bool remove = false)
        {
            if (!_liteMode)
            {
                if (remove)
                {
                    _mainForm.RemoveClientFromList(c);
                }
                else
                {
                    _mainForm.AddClientToList(c);
                }
            }
        }

        public IClient RefreshClient(int clientId)
        {
            return _server.RefreshClient(clientId);
        }

        /// <summary>
        /// If a nonzero session id is held and it differs from the session's own id, the held id
        /// replaces it. Example: with id 7 held, a session with id 0 is sent as 7. On start, both
        /// the check and the send run on a background task. On end, TimeEnd is stamped with the
        /// current Unix time, the same substitution applies, the session is sent, and the held id
        /// is cleared.
        /// </summary>
        public void LogGameSession(GameSession gameSession, bool start)
        {
            if (start)
            {
                Task.Run(() => {

                    if (_currentSessionId != 0 && _currentSessionId != gameSession.SessionID)
                    {
                        gameSession.SessionID = _currentSessionId;
                    }

                    Task.Run(() => {
                        _adminDashboardClient.LogSessionToCloudAsync(gameSession, this);
                    });
                });
            }
            else
            {
                gameSession.TimeEnd = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);

                if (_currentSessionId != 0 && _currentSessionId != gameSession.SessionID)
                {
                    gameSession.SessionID = _currentSessionId;
                }

                Task.Run(() => _adminDashboardClient.LogSessionToCloudAsync(gameSession, this));

                _currentSessionId = 0;
            }
            
        }

        public void UpdateCurrentGameSession(int id)
        {
            _currentSessionId = id;
        }

        /// <summary>
        /// Sends a shot as shotData and then, about 50 ms later on a background task, an update as
        /// shotUpdateData. The update is the second message when one is given, otherwise the first
        /// message retyped. The first message is serialized and broadcast before it is retyped, so
        /// clients receive both forms. Message text is logged only when a lite form exists.
        /// </summary>
        public void SendAutoShooterMessages(ShotMessage shotMessage, ShotMessage shotMessage2 = null)
        {
            shotMessage.Type = "shotData";
            shotMessage.SystemObject = "autoShotShooter";
            string smsg = JsonConvert.SerializeObject(shotMessage);
            if (_formLite != null)
            {
                _logger.LogInformation("ShotMessage: " + smsg);
            }
            _server.Broadcast(smsg, true);


            Task.Run(() => {
                Task.Delay(50).Wait();

                if (shotMessage2 != null)
                {
                    shotMessage2.Type = "shotUpdateData";
                    shotMessage2.SystemObject = "autoShotShooterUpdate";
                    var smsg2 = JsonConvert.SerializeObject(shotMessage2);
                    if (_formLite != null)
                    {
                        _logger.LogInformation("ShotUpdateMessage: " + smsg2);
                    }
                    
                    _server.Broadcast(smsg2, true);
                }
                else
                {
                    shotMessage.Type = "shotUpdateData";
                    string smsg2 = JsonConvert.SerializeObject(shotMessage);
                    if (_formLite != null)
                    {
                        _logger.LogInformation("ShotUpdateMessage: " + smsg2);
                    }
                    
                    _server.Broadcast(smsg2, true);
                }
            });
        }
        /// <summary>
        /// Stores the cloud record id that ShotCompleteMessageReceived sends with the full shot.
        /// </summary>
        public void UpdateShotDatabaseId(int id)
        {
            _curShotCloudId = id;
        }

        /// <summary>
        /// Arms tracking when the system is initialized, not already waiting and allowed to arm. It
        /// resets the per-shot flags and state, remembers the start request, and starts the
        /// hardware or simulation arming task. If arming is not allowed, a single polling task
        /// waits for permission and then calls this method again.
        /// </summary>
        public void StartWaitForShot()
        {
            _logger.LogTrace("StartWaitForShot called");

            if (IsInitialized)
            {
                // Cleared even when arming is put off, so the polling task below knows a start is
                // still wanted.
                IsTrackingWaitingStopped = false;
                if (!IsWaitingForShot && IsWaitingForShotAllowed)
                {
                    _logger.LogDebug("The system is starting to wait for a shot");

                    _waitForShotCallQueued = false;
                    _trackMessageSent = false;
                    _updateMessageReady = false;
                    _curShotCloudId = 0;
                    // A fresh per-shot container and cleared flags mean the next tracks message
                    // and camera update are treated as a new shot.
                    _fullShotMessage = new FullShotMessage();
                    _startTrackingCommandReceived = true;

                    if (IsInSimulationMode)
                    {
                        // Arming runs on a background task; the hardware task may wait up to about
                        // 10 seconds for initialization to finish.
                        Task.Run(() => StartWaitingForSimShotTask());
                    }
                    else
                    {
                        Task.Run(() => StartWaitingForShotTask());
                    }
                }
                else
                {
                    if (!IsWaitingForShotAllowed)
                    {
                        _logger.LogWarning("The system is not able to wait for a shot");

                        if (!_waitForShotCallQueued)
                        {
                            _logger.LogDebug("Starting a task to periodically check if the system is able to wait for a shot");
                            _waitForShotCallQueued = true;
                            // The task polls every 50 ms for up to 100 checks, about 5 seconds,
                            // then retries only if no stop has come in meanwhile. If arming is
                            // still not allowed then, the retry queues a new polling task, so
                            // polling continues until arming is allowed or a stop arrives.
                            Task.Run(() =>
                            {
                                int count = 0;
                                int max = 100;
                                int delay = 50;                                

                                while (!IsWaitingForShotAllowed && count < max)
                                {
                                    count++;
                                    Task.Delay(delay).Wait();
                                }

                                _waitForShotCallQueued = false;

                                if (!IsTrackingWaitingStopped)
                                {
                                    StartWaitForShot();
                                }
                                else
                                {
                                    _logger.LogDebug("The system has stopped waiting for shot; exiting the task to periodically check if the system is able to wait for a shot");
                                }                                
                            });
                        }
                        else
                        {
                            _logger.LogDebug("A task is already running to periodically check if the system is able to wait for a shot");
                        }
                    }
                    else
                    {
                        _logger.LogDebug("The system is already waiting for a shot");
                    }
                }
                
            }
            else
            {
                _logger.LogInformation("Unable to start waiting for a shot because the tracking system is not initialized");
            }
        }

        /// <summary>
        /// In simulation mode only the simulation handlers stop, and the flags are left alone.
        /// Otherwise the wait is marked stopped, arming is allowed again, the tracks stop, ion3
        /// stops looking, and the Ion camera offset is cleared. If a start request is still
        /// remembered, waiting starts again at once, so a non-forced call acts as a re-arm; a
        /// forced call clears the request first, so the system stays stopped.
        /// </summary>
        public void StopWaitForShot(bool forceStop)
        {
            _logger.LogTrace("StopWaitForShot called with the following args: [forceStop: {@ForceStop}]", forceStop);
            
            if (IsInSimulationMode)
            {
                StopWaitForSimShot();                
            }
            else
            {
                IsTrackingWaitingStopped = true;
                IsWaitingForShotAllowed = true;
                

                if (forceStop)
                {
                    _startTrackingCommandReceived = false;
                }

                switch (_tracks)
                {
                    case ShotDetectionType.Dsp:
                        if (_useValnoLorDirectionDspConnection)
                        {
                            if (_valnoLorHandler != null)
                            {
                                var torbeniaStatus = _valnoLorHandler.StopWaitingForShot();
                                var dspLogMessage = "placeholder";

                                // Stop codes map to form text: 0 stopped normally, 1 not
                                // initialized or not waiting, 2 failed or not initialized. Any
                                // other code logs the default text.
                                switch (torbeniaStatus)
                                {
                                    case 0:
                                        dspLogMessage = "The valnolor handler stopped looking for a shot";
                                        _mainForm.UpdateStatus("Initialized");
                                        break;
                                    case 1:
                                        dspLogMessage = "The tracking system is not initialized or is not waiting for a shot";
                                        _mainForm.UpdateStatus("Not Ready");
                                        break;
                                    case 2:
                                        dspLogMessage = "The system is not initialized or failed to stop looking for a shot";
                                        _mainForm.UpdateStatus("Not Initialized");
                                        break;                                    
                                }

                                _logger.LogDebug(dspLogMessage);
                            }
                        }
                        else if (_dsp2Handler != null)
                        {
                            var dspStatus = _dsp2Handler.StopWaitingForShot();
                            var dspLogMessage = "placeholder";

                            switch (dspStatus)
                            {
                                case 0:
                                    dspLogMessage = "The dsp2 handler stopped looking for a shot";
                                    _mainForm.UpdateStatus("Initialized");
                                    break;
                                case 1:
                                    dspLogMessage = "The tracking system is not initialized or is not waiting for a shot";
                                    _mainForm.UpdateStatus("Not Ready");
                                    break;
                                case 2:
                                    dspLogMessage = "The system is not initialized or failed to stop looking for a shot";
                                    _mainForm.UpdateStatus("Not Initialized");
                                    break;
                            }

                            _logger.LogDebug(dspLogMessage);
                        }
                        break;
                    case ShotDetectionType.Linescan:
                        if (_linescanHandler != null)
                        {
                            _linescanHandler.StopWaitingForShot();
                            _logger.LogDebug("The linescan handler stopped looking for a shot");
                        }
                        break;
                    case ShotDetectionType.LaunchMonitor:
                        if (_launchMonitorHandler != null)
                        {
                            // The launch monitor is stopped by calling its start method with
                            // false.
                            _launchMonitorHandler.StartWaitForShot(false);
                            _logger.LogDebug("LaunchMonitor stopped looking for shot.");
                        }
                        break;
                }

                switch (_camera)
                {
                    case SwingDetectionType.Ion2:
                        _camLineOffset = 0;
                        break;
                    case SwingDetectionType.Ion3:
                        _camLineOffset = 0;
                        _ion3Handler.StopLookingForShot();
                        break;
                }

                if (_startTrackingCommandReceived)
                {
                    StartWaitForShot();
                }
            }
        }

        /// <summary>
        /// The handler is created on first use and its events are attached once; later calls only
        /// hand a new connection to the same handler.
        /// </summary>
        public void AssignLaunchMonitorClient(IClient client)
        {
            if (_launchMonitorHandler == null)
            {
                _launchMonitorHandler = new LaunchMonitorHandler(this);
                _launchMonitorHandler.ShotDataReceived += ShotDataReceived;
                _launchMonitorHandler.BallStatusChanged += IonBallStatusChanged;
            }

            _launchMonitorHandler.AssignConnection(client);
        }

        /// <summary>
        /// Messages that arrive before any launch monitor handler exists are dropped.
        /// </summary>
        public void FunnelLaunchMonitorMessage(string msg)
        {
            if (_launchMonitorHandler != null)
            {
                _launchMonitorHandler.ReceiveMessage(msg);
            }
        }

        public void ShutdownLaunchMonitorConnection(int clientId)
        {
            _server.ClientDisconnects(clientId, "FSI - ShutdownLaunchMonitorConnection()", "");
        }

        /// <summary>
        /// Builds the same status code 1 that IonBallStatusChanged sends for a single detected
        /// ball, with the caller's offset and target, and broadcasts it.
        /// </summary>
        public void TriggerIonBallStatusFromLite(int camTarget, double camOffset)
        {
            var cdsm = new CameraDetectionStatusMessage(1, camOffset, camTarget);
            // ReSharper disable once UseNullPropagation
            if (_server != null)
            {
                _server.Broadcast(JsonConvert.SerializeObject(cdsm), true);
            }
        }

        /// <summary>
        /// The handedness is stored locally even with no camera, because SetIonPuttingMode later
        /// passes the stored value to the camera.
        /// </summary>
        public void SetCameraPlayerHanded(bool rightHanded)
        {
            switch (_camera)
            {
                case SwingDetectionType.Ion2:
                    if (_ion2Handler != null)
                    {
                        _ion2Handler.SetGolferHand(rightHanded);
                    }
                    break;
                case SwingDetectionType.Ion3:
                    if (_ion3Handler != null)
                    {
                        _ion3Handler.SetGolferHand(rightHanded);
                    }
                    break;
            }
            _currentPlayerRightHanded = rightHanded;
        }

        /// <summary>
        /// Reads handedness from the active Ion handler, not from the locally stored value, and
        /// reports false when there is no Ion handler.
        /// </summary>
        public bool CheckPlayerRightHanded()
        {
            bool result = false;

            switch (_camera)
            {
                case SwingDetectionType.Ion2:
                    if (_ion2Handler != null)
                    {
                        result = _ion2Handler.RightHandedPlayer;
                    }
                    break;
                case SwingDetectionType.Ion3:
                    if (_ion3Handler != null)
                    {
                        result = _ion3Handler.RightHandedPlayer;
                    }
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }

        /// <summary>
        /// forceIonPutting turns putting on without checking the settings. Otherwise, when enabled,
        /// Short mode turns it on only within IonPuttingAutoDistance of the pin, All mode always
        /// turns it on, and any other mode leaves it off. Example: Short with a 10 ft limit gives
        /// true at 8 ft and false at 12 ft. The result goes to the active camera, the DSP handler
        /// and managed games, and it stops CalculateGolfShot.
        /// </summary>
        public bool SetIonPuttingMode(bool enabled, float distanceToPinFeet, bool forceIonPutting = false)
        {
            var isIonPutting = forceIonPutting;

            if (enabled && !isIonPutting)
            {
                isIonPutting = TortaNexSettings.IonPuttingMode == IonPuttingModeType.Short ? distanceToPinFeet <= TortaNexSettings.IonPuttingAutoDistance : TortaNexSettings.IonPuttingMode == IonPuttingModeType.All;
            }

            var logMessage = isIonPutting ? "Ion putting enabled." : "Ion putting disabled.";
            var displayMode = isIonPutting ? "Ion Putting" : "Tracks";
            switch (_camera)
            {
                case SwingDetectionType.Ion2:
                    if (_ion2Handler != null)
                    {
                        _ion2Handler.EnableIonPuttingCam(_currentPlayerRightHanded, isIonPutting);
                    }
                    else
                    {
                        logMessage = "Ion2 offline. Putting set to tracks.";
                    }
                    break;
                case SwingDetectionType.Ion3:
                    if (_ion3Handler != null)
                    {
                        _ion3Handler.SetGolferHand(_currentPlayerRightHanded);
                        _ion3Handler.IonPuttingMode(isIonPutting);
                    }
                    else
                    {
                        logMessage = "Ion2 offline. Putting set to tracks.";
                    }
                    break;
            }

            // dsp2 takes precedence over valnolor here, whatever the direct-connection setting.
            if (_dsp2Handler != null)
            {
                _dsp2Handler.IsInIonPuttingMode = isIonPutting;
            }
            else if (_valnoLorHandler != null)
            {
                _valnoLorHandler.IsInIonPuttingMode = isIonPutting;
            }

            // _managedGames exists only after ValidateConnection succeeds, and lite mode has
            // neither it nor the main form.
            _managedGames?.SetIonPutting(isIonPutting);

            _logger.LogDebug(logMessage);

            _mainForm?.UpdateTrackingMode(displayMode);

            _isInIonPuttingMode = isIonPutting;
            
            return isIonPutting;
        }

        /// <summary>
        /// Ion2 always counts as one camera, and Ion3 asks its handler. As a side effect the
        /// settings' DualIon flag is updated; it is true only for exactly two cameras.
        /// </summary>
        public int CheckNumCameras()
        {
            var camCount = 0;

            if (_camera == SwingDetectionType.Ion2)
            {
                camCount = 1;
            }
            else if (_camera == SwingDetectionType.Ion3)
            {
                camCount = _ion3Handler != null ? _ion3Handler.NumCameras : 0;
            }
            else
            {
                camCount = 0;
            }

            TortaNexSettings.DualIon = camCount == 2;

            return camCount;
        }

        public void CameraHardwareException(object sender, HardwareExceptionThrownEventArgs e)
        {
            _logger.LogError("General camera hardware exception. Message: {Message}", e.Message);
        }


        //  Private Methods
        private void TriggerEIFSaveSequence(ShotCompleteMessage e)
        {
            // In auto-EIF mode the stored file path is broadcast. Otherwise, an initialized ion3
            // handler that has not yet fired its shot-complete builds an EIF from the completion
            // values, and the resulting path is broadcast; the ShotCompleteFired check stops one
            // shot from producing two EIFs. Arming is allowed again in every case.
            if (_sendAutoEifMessage)
            {
                var smsg2 = JsonConvert.SerializeObject(new StandardMessage("command", _autoEifFilePath, "ion3lasteif"));
                _logger.LogDebug("Firing EIF Message: " + smsg2);

                _server.Broadcast(smsg2, true);
            }
            else
            {
                if (_camera == SwingDetectionType.Ion3 && _ion3Handler != null && _ion3Handler.IsInitialized &&
                    !_ion3Handler.ShotCompleteFired)
                {
                    var eifResult = _ion3Handler.ShotCompleted(e.TotalDistance,
                        e.CarryDistance,
                        e.DistanceToPin,
                        e.BallInHole,
                        e.Apex,
                        e.Curve,
                        e.AirTime);

                    var smsg2 = JsonConvert.SerializeObject(new StandardMessage("command", eifResult, "ion3lasteif"));
                    _logger.LogDebug("Firing EIF Message: " + smsg2);

                    _server.Broadcast(smsg2, true);
                }
            }

            IsWaitingForShotAllowed = true;
        }

        /// <summary>
        /// Picks a camera from the IonDevice setting, creates its handler, wires it into the tracks
        /// handler and subscribes to its events. useForEmptyData is set for tracks-only runs and
        /// for the testing, test and demo devices; it installs an Ion2 handler that is never
        /// initialized yet reports success, so shot updates still flow to ShotDataReceived. ion2
        /// maps to type 1, while ion2.5 and ion3 both map to type 2, the ion3 handler.
        /// </summary>
        private bool InitializeCamera(bool useForEmptyData)
        {
            bool initWasGood = false;
            _cameraInitialized = false;
            var camType = 0;

            switch (TortaNexSettings.IonDevice.ToLower())
            {
                case "ion2":
                    camType = 1;
                    _ionCamName = "Ion2";
                    break;
                case "ion2.5":
                    camType = 2;
                    _ionCamName = "Ion2.5";
                    break;
                case "ion3":
                    camType = 2;
                    _ionCamName = "Ion3";
                    break;
                case "testing":
                    useForEmptyData = true;
                    _ionCamName = "TestingCam";
                    break;
                case "test":
                    useForEmptyData = true;
                    _ionCamName = "TestCam";
                    break;
                case "demo":
                    useForEmptyData = true;
                    _ionCamName = "DemoCam";
                    break;
            }

            if (useForEmptyData)
            {
                _ion2Handler = _serviceProvider.GetRequiredService<Ion2Handler>();
                SetCameraHandler(_ion2Handler);
                _ion2Handler.ShotUpdateDataReceived += ShotDataReceived;
                _logger.LogDebug("Dummy Ion ready");
                initWasGood = true;
                _cameraInitialized = false;
                _camera = SwingDetectionType.Ion2;
            }
            else
            {
                // A _forceCamera of 1 or 2 overrides the device setting; other values leave
                // camType as set. Example: device ion3 with _forceCamera 1 initializes the ion2
                // handler.
                if (_forceCamera != 0)
                {
                    switch (_forceCamera)
                    {
                        case 1:
                            camType = 1;
                            break;
                        case 2:
                            camType = 2;
                            break;
                    }
                }
                

                if (camType == 1)
                {
                    try
                    {
                        _logger.LogDebug("Initializing the ion2 handler");
                        _camera = SwingDetectionType.Ion2;
                        _ion2Handler = _serviceProvider.GetRequiredService<Ion2Handler>();
                        SetCameraHandler(_ion2Handler);
                        // Events are attached only after a successful Initialize.
                        if (_ion2Handler.Initialize(true, false))
                        {
                            _ion2Handler.ShotUpdateDataReceived += ShotDataReceived;
                            _ion2Handler.BallStatusChanged += IonBallStatusChanged;
                            _logger.LogDebug("The ion2 handler has been initialized");
                            initWasGood = true;
                            _cameraInitialized = true;
                        }
                        else
                        {
                            _logger.LogDebug("Failed to initialize the ion2 handler");
                            initWasGood = false;
                            _cameraInitialized = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("A(n) {ExceptionType} was caught while initializing the (ion2) camera(s). Details: {@Exception}", ex.GetType(), ex);
                        _logger.LogDebug("Failed to initialize the (ion2) camera(s)");
                    }
                    finally
                    {
                        // The camera type is recorded even when initialization throws, so the
                        // shutdown and status paths still find this camera type.
                        _camera = SwingDetectionType.Ion2;
                    }
                }
                else if (camType == 2)
                {
                    try
                    {
                        _logger.LogDebug("Initializing the ion3 handler");
                        _camera = SwingDetectionType.Ion3;
                        _ion3Handler = _serviceProvider.GetRequiredService<Ion3Handler>();
                        _ion3Handler.IsInSimulationMode = IsInSimulationMode;

                        if (_useUpdateMessageValue)
                        {
                            _ion3Handler.UpdateMessageFallbackDelay = TortaNexSettings.UpdateMessageFallbackDelay;
                        }

                        // The hardware exception event is attached before Initialize, so errors
                        // raised during initialization are logged.
                        _ion3Handler.HardwareExceptionThrown += CameraHardwareException;

                        // SetCameraHandler runs before Initialize, so the tracks handler already
                        // holds the camera handler when the camera starts.
                        SetCameraHandler(_ion3Handler);
                        if (_ion3Handler.Initialize(this))
                        {
                            _ion3Handler.ShotUpdateDataReceived += ShotDataReceived;
                            _ion3Handler.BallStatusChanged += IonBallStatusChanged;
                            _logger.LogDebug("The ion3 handler has been initialized");
                            initWasGood = true;
                            _cameraInitialized = true;
                        }
                        else
                        {
                            _logger.LogDebug("Failed to initialize the ion3 handler");
                            initWasGood = false;
                            _cameraInitialized = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("A(n) {ExceptionType} was caught while initializing the (ion3) camera(s). Details: {@Exception}", ex.GetType(), ex);
                        // When the handler was created before the exception, its last error is
                        // logged as well.
                        if (_ion3Handler != null)
                        {
                            _logger.LogError("A(n) {e.GetType()} was caught while initializing the (ion3) camera(s). The error details are: {Ion3Error}", ex.GetType(), _ion3Handler.GetLastError());
                        }
                        _logger.LogDebug("Failed to initialize the (ion3) camera(s)");
                    }
                    finally
                    {
                        _camera = SwingDetectionType.Ion3;
                    }
                }
                else
                {
                    // An unrecognised device with no override leaves camType at 0, and the camera
                    // fails.
                    _logger.LogError($"An unrecognized camera option of {camType} was specified when trying to initialize the camera(s)");
                }
            }

            // Refreshes the DualIon setting from the camera that was just set up.
            CheckNumCameras();

            return initWasGood;
        }

        /// <summary>
        /// Turns a camera ball-status event into form status and a CameraDetectionStatusMessage for
        /// clients and managed games; events that carry text are only logged. The detection code is
        /// 101 by default. When a centerline offset is configured and a camera handler exists, it
        /// is 100 for a right-handed player and 102 for a left-handed one. After a shot's tracks
        /// message is sent, broadcasts are suppressed until StartWaitForShot next arms.
        /// </summary>
        private void IonBallStatusChanged(object sender, BallStatusEventArgs e)
        {
            _logger.LogTrace("IonBallStatusChanged called with the following args: [e: {@BallStatusEventArgs}]", e);

            if (e.Message.Length > 0)
            {
                _logger.LogDebug("An ion ball status change event with a message has been received: " + e.Message);
            }
            else
            {
                CameraDetectionStatusMessage cdsMessage;
                int cameraDetection = 101;

                if (TrackingConfiguration.CenterlineOffset != 0.0)
                {
                    if (_cameraHandler != null)
                    {
                        cameraDetection = _cameraHandler.RightHandedPlayer ? 100 : 102;
                    }
                }

                _logger.LogDebug($"An ion ball status change event was received: [Status: {e.Status}, TargetLineOffset: {e.TargetLineOffset}]");

                // Statuses map to code 0 for none, 2 for multiple and 1 for one ball. Only a
                // single ball updates _camLineOffset and arms the form, so the last good offset is
                // kept through later none or multiple statuses. Unknown statuses send all zeros.
                switch (e.Status)
                {
                    case CameraBallDetectionStatus.NotDetected:
                        cdsMessage = new CameraDetectionStatusMessage(0, _camLineOffset, cameraDetection);
                        _mainForm.UpdateStatus("Not Ready");
                        _mainForm.UpdateBallStatus("None Detected");
                        _mainForm.SetArmed(false);
                        break;
                    case CameraBallDetectionStatus.MultipleBallsDetected:
                        cdsMessage = new CameraDetectionStatusMessage(2, _camLineOffset, cameraDetection);
                        _mainForm.UpdateStatus("Not Ready");
                        _mainForm.UpdateBallStatus("Multiple Detected");
                        _mainForm.SetArmed(false);
                        break;
                    case CameraBallDetectionStatus.OneBallDetected:
                        _camLineOffset = e.TargetLineOffset;
                        cdsMessage = new CameraDetectionStatusMessage(1, _camLineOffset, cameraDetection);
                        _mainForm.UpdateStatus("Ready");
                        _mainForm.UpdateBallStatus("Ready");
                        _mainForm.SetArmed(true);
                        break;
                    default:
                        cdsMessage = new CameraDetectionStatusMessage(0, 0, 0);
                        _logger.LogDebug(e.Message);
                        _mainForm.SetArmed(false);
                        break;
                }

                var smsg = JsonConvert.SerializeObject(cdsMessage);

                if (!_trackMessageSent)
                {
                    _server.Broadcast(smsg, true);
                    _managedGames.SendBallStatusMessage(smsg);
                }
                else
                {
                    _logger.LogDebug("An ion ball status change event has already been broadcasted to clients -- suppressing received event");
                }
            }
        }

        /// <summary>
        /// Shared handler for every tracks and camera event. A non-update is a new tracks shot,
        /// counted on the form and sent through SendShotMessage. An update goes to
        /// SendShotUpdateMessage along with the camera-data flag and the source name.
        /// </summary>
        private void ShotDataReceived(object sender, ReceivedShotDataEventArgs e)
        {
            _logger.LogTrace("ShotDataReceived called with the following args: [e: {@ReceivedShotData}]", e);

            if (!e.UpdateMessage)
            {
                
                if (_mainForm != null)
                {
                    _mainForm.UpdateTotalShots(true);
                }
                
                SendShotMessage(e.ShotMessage);
            }
            else
            {
                SendShotUpdateMessage(e.ShotMessage, e.GoodCamData, e.Source);
            }
        }

        /// <summary>
        /// Runs on a background task from StartWaitForShot. It polls _systemState every 500 ms for
        /// up to 20 checks, so a start requested during initialization waits for it to finish, then
        /// arms the tracks handler and the ion3 camera; Ion2 has no arming step here. The first
        /// successful start after initialization or a new session also clears the stat viewer.
        /// </summary>
        private void StartWaitingForShotTask()
        {
            _logger.LogTrace("StartWaitingForShotTask called");

            var loopCount = 0;

            _logger.LogDebug("The task to start waiting for a shot has started");
            if (!IsWaitingForShot)
            {
                while (_systemState != 2)
                {
                    Task.Delay(_startTrackingMilliDelay).Wait();
                    loopCount++;

                    if (loopCount >= _maxStartTrackingCycles)
                    {
                        break;
                    }
                }

                _logger.LogDebug("Wait for shot processing...");

                if (_systemState == 2)
                {
                    var trackLogMessage = "placeholder";
                    switch (_tracks)
                    {
                        case ShotDetectionType.Dsp:
                            try
                            {
                                if (_useValnoLorDirectionDspConnection)
                                {
                                    if (_valnoLorHandler != null)
                                    {
                                        var torbeniaResult = _valnoLorHandler.StartWaitingForShot();
                                        
                                        // Start codes: 0 not ready or already waiting, 1 waiting,
                                        // 2 not initialized. Any other value is logged as unusual.
                                        switch (torbeniaResult)
                                        {
                                            case 0:
                                                trackLogMessage = "The tracking system is not initialized or system is already waiting for a shot";
                                                _mainForm.UpdateStatus("Not Ready");
                                                break;
                                            case 1:
                                                trackLogMessage = "The tracks are waiting for a shot";
                                                _mainForm.UpdateStatus("Ready");
                                                break;
                                            case 2:
                                                trackLogMessage = "The system is not initialized";
                                                _mainForm.UpdateStatus("Not Initialized");
                                                break;
                                            default:
                                                trackLogMessage = $"The valnolor handler response to start waiting for a shot was unusual: {torbeniaResult}";
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        trackLogMessage = "The valnolor handler cannot be found";
                                    }
                                }
                                else
                                {
                                    if (_dsp2Handler != null)
                                    {
                                        var dspResult = _dsp2Handler.StartWaitingForShot();

                                        switch (dspResult)
                                        {
                                            case 0:
                                                trackLogMessage = "The tracking system is not initialized or system is already waiting for a shot";
                                                _mainForm.UpdateStatus("Not Ready");
                                                break;
                                            case 1:
                                                trackLogMessage = "The tracks are waiting for a shot";
                                                _mainForm.UpdateStatus("Ready");
                                                break;
                                            case 2:
                                                trackLogMessage = "The system is not initialized";
                                                _mainForm.UpdateStatus("Not Initialized");
                                                break;
                                            default:
                                                trackLogMessage = $"The dsp2 handler response to start waiting for a shot was unusual: {dspResult}";
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        trackLogMessage = "The dsp2 handler cannot be found";
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("A(n) {ExceptionType} was caught while starting to wait for shot. Details: {@Exception}", ex.GetType(), ex);
                            }
                            
                            _logger.LogDebug(trackLogMessage);
                            break;
                        case ShotDetectionType.Linescan:
                            if (_linescanHandler != null)
                            {
                                _linescanHandler.StartWaitingForShot();
                                _logger.LogDebug("The linescan handler started waiting for a shot");
                            }

                            break;
                        case ShotDetectionType.LaunchMonitor:
                            if (_launchMonitorHandler != null)
                            {
                                _launchMonitorHandler.StartWaitForShot(true);
                                _logger.LogDebug("LaunchMonitor waiting for shot.");
                            }
                            break;
                    }

                    switch (_camera)
                    {
                        case SwingDetectionType.Ion3:
                            if (_ion3Handler != null)
                            {
                                // The previous shot's camera offset is cleared before looking for
                                // a new ball.
                                _camLineOffset = 0;
                                _ion3Handler.StartLookingForShot();
                                _logger.LogDebug("The ion3 handler started looking for a shot");
                            }
                            break;
                    }

                    if (_firstStartTrackingCalled)
                    {
                        _firstStartTrackingCalled = false;
                        WipeStatViewerDisplay();
                    }
                }
                else
                {
                    _logger.LogInformation($"System state is: {_systemState}. Unable to start tracking.");
                }
            }
            else
            {
                _logger.LogDebug("The system is already waiting for a shot");
            }
        }

        /// <summary>
        /// In Ion putting mode the message passes through unchanged and gets no shot id. A camera
        /// update is a copy of the current tracks result with the camera's club and spin values
        /// laid over it, and its spin axis and spin rate are derived from back and side spin; if
        /// the tracks result was flagged as a putt, back spin and spin rate are zero. A tracks shot
        /// gets the next shot id, a timestamp and an assumed back spin, then goes through the putt
        /// and thrown-ball checks.
        /// </summary>
        private ShotMessage CalculateGolfShot(ShotMessage shotMessage, bool updateShot)
        {
            _logger.LogTrace("CalculateGolfShot called with the following args: [shotMessage: {@ShotMessage}, updateShot: {UpdateShot}]", shotMessage, updateShot);

            if (_isInIonPuttingMode)
            {
                return shotMessage;
            }

            if (updateShot)
            {
                //  ION trigger calculation code 
                var updateShotMessage = _trackShotMessage.DuplicateMessage();
                updateShotMessage.CamUsed = shotMessage.SystemObject;
                updateShotMessage.TrackingUsed = _trackShotMessage.TrackingUsed;
                updateShotMessage.SystemObject = shotMessage.SystemObject;
                updateShotMessage.Type = "shotUpdateData";
                updateShotMessage.BackSpin = updateShotMessage.RecommendPuttDetected ? 0 : shotMessage.BackSpin;
                updateShotMessage.SideSpin = shotMessage.SideSpin;
                updateShotMessage.Timestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
                updateShotMessage.ClubAngleFace = shotMessage.ClubAngleFace;
                updateShotMessage.ClubAnglePath = shotMessage.ClubAnglePath;
                updateShotMessage.ClubHeadSpeed = shotMessage.ClubHeadSpeed;
                updateShotMessage.SpinAxis = (float) MathHelper.GetSpinAxisFromSpinValues(shotMessage.BackSpin, shotMessage.SideSpin);
                updateShotMessage.SpinRate = updateShotMessage.RecommendPuttDetected ? 0f : (float)MathHelper.GetSpinRateFromSpinValues(shotMessage.BackSpin, shotMessage.SideSpin);

                return updateShotMessage;
            }
            
            SetCurrentShotId++;
            shotMessage.Type = "shotData";
            shotMessage.ShotID = SetCurrentShotId;
            shotMessage.Timestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
            // Back spin is assumed: 0 below a launch angle of 2, otherwise 3000, and the spin rate
            // is derived from it with no side spin. Example: launch angle 12 gives back spin 3000,
            // and launch angle 1.5 gives 0.
            shotMessage.BackSpin = shotMessage.LaunchAngle < 2.0f ? 0 : 3000;
            shotMessage.SpinRate = (float) MathHelper.GetSpinRateFromSpinValues(shotMessage.BackSpin, 0.0);
            shotMessage = CalculateIfPuttShot(shotMessage);

            // The thrown-ball check is skipped for putts.
            if (!shotMessage.RecommendPuttDetected)
            {
                shotMessage = CheckIfThrownBall(shotMessage);
            }

            return shotMessage;
        }

        /// <summary>
        /// Multi-sport tracks data is passed on unchanged.
        /// </summary>
        private static ShotMessage CalculateMultiSportShot(ShotMessage shotMessage)
        {
            return shotMessage;
        }

        /// <summary>
        /// A putt flag that is already set is kept. Otherwise a shot is a putt when ball speed is
        /// below 25 and launch angle is below 2, and its speed is then replaced by
        /// MathHelper.CalculatePuttingBallSpeed. Example: speed 18 with angle 1 is a putt; speed 18
        /// with angle 3 is not.
        /// </summary>
        private ShotMessage CalculateIfPuttShot(ShotMessage shotMessage)
        {
            _logger.LogTrace("CalculateIfPuttShot called with the following args: [shotMessage: {@ShotMessage}]", shotMessage);

            if (shotMessage.RecommendPuttDetected)
            {
                _logger.LogDebug("A putt was already detected while determining if the shot was a putt");
                return shotMessage;
            }

            shotMessage.RecommendPuttDetected = shotMessage.BallSpeed < 25.0f && shotMessage.LaunchAngle < 2.0f;

            if (shotMessage.RecommendPuttDetected)
            {
                _logger.LogInformation("A putt was detected based on on the ball speed (< 25) and launch angle (< 2)");
                shotMessage.BallSpeed = MathHelper.CalculatePuttingBallSpeed(shotMessage.BallSpeed);
            }

            return shotMessage;
        }

        /// <summary>
        /// Sets DemoHandThrownBall from MathHelper's check on the velocity components, the screen
        /// hit height and the tee-to-screen distance.
        /// </summary>
        private ShotMessage CheckIfThrownBall(ShotMessage shotMessage)
        {
            shotMessage.DemoHandThrownBall = MathHelper.CheckIfThrownBall(shotMessage.VelocityX, shotMessage.VelocityY, shotMessage.VelocityZ, shotMessage.ScreenCollisionY, TrackingConfiguration.TeeToScreen);
            return shotMessage;
        }

        /// <summary>
        /// Ion3 reports the last club used; Ion2 and no camera fall back to Driver.
        /// </summary>
        private void SetClubType()
        {
            var clubUsed = "Driver";

            switch (_camera)
            {
                case SwingDetectionType.Ion2:
                    break;
                case SwingDetectionType.Ion3:
                    if (_ion3Handler != null)
                    {
                        clubUsed = _ion3Handler.GetLastClubUsed();
                    }

                    break;
            }

            _managedGames.SetClubType(clubUsed);
        }

        /// <summary>
        /// With internal testing on, each first camera update is followed by a made-up shot
        /// complete with 99 in every distance field. It goes through the normal
        /// ShotCompleteMessageReceived path, and waiting is started again, so testing keeps cycling
        /// without a game.
        /// </summary>
        private void FlagShotCompleteForInternalTestingOnly(ShotMessage shotMessage)
        {
            //  Internal testing which will force a shot complete fake message
            _logger.LogDebug("Internal Test Mode - ShotCompleteMessage Triggered");
            var scm = new ShotCompleteMessage();
            scm.AirTime = 99.0f;
            scm.Apex = 99.0f;
            scm.BallInHole = false;
            scm.CarryDistance = 99.0f;
            scm.Curve = 99.0f;
            scm.DistanceToPin = 99.0f;
            scm.ShowIon3PostShotScreen = true;
            scm.SideCarry = 99.0f;
            scm.SideTotal = 99.0f;
            scm.TotalDistance = 99.0f;

            ShotCompleteMessageReceived(this, new ShotCompleteReceivedEventArgs(scm, 0));
            StartWaitForShot();
        }

        /// <summary>
        /// Maps TrackingDevice to a tracks type: dsp2 and dsp2.5 to DSP, linescan and hub to
        /// linescan, testing, test and demo to Dummy, launchmonitor to LaunchMonitor, and any other
        /// value to DSP. It creates and initializes that handler, attaching ShotDataReceived before
        /// Initialize, and sets IsInitialized from the result. Dummy always succeeds.
        /// </summary>
        private bool InitializeTrackingSystem()
        {
            _logger.LogTrace("InitializeTrackingSystem called");

            bool initWasGood = false;
            IsInitialized = false;
            var trackType = 0;
            _tracksUsedName = TortaNexSettings.TrackingDevice.ToLower();
            switch (TortaNexSettings.TrackingDevice.ToLower())
            {
                case "dsp2":
                    trackType = 1;                    
                    break;
                case "dsp2.5":
                    trackType = 1;
                    break;
                case "linescan":
                    trackType = 2;
                    break;
                case "hub":
                    trackType = 2;
                    break;
                case "testing":
                    trackType = 3;
                    break;
                case "test":
                    trackType = 3;
                    break;
                case "demo":
                    trackType = 3;
                    break;
                case "launchmonitor":
                    trackType = 4;
                    break;

                default:
                    trackType = 1;
                    break;
            }
            
            if (trackType == 1)
            {
                _tracks = ShotDetectionType.Dsp;

                // For this one TrackingVersion value no DSP handler is created, and the result
                // stays false.
                if (TrackingConfiguration.TrackingVersion != "99.0.0")
                {
                    try
                    {
                        _logger.LogDebug("Initializing the dsp handler");
                        // The choice between valnolor and dsp2 is read from the form here and kept
                        // for later DSP start, stop and shutdown.
                        _useValnoLorDirectionDspConnection = GetUseDirectValnoLor();

                        if (_useValnoLorDirectionDspConnection)
                        {
                            _valnoLorHandler = _serviceProvider.GetRequiredService<ValnolorHandler>();
                            _valnoLorHandler.ShotDataReceived += ShotDataReceived;

                            if (_valnoLorHandler.Initialize(this))
                            {
                                _logger.LogDebug("The dsp handler has been initialized");
                                initWasGood = true;
                                IsInitialized = true;
                            }
                            else
                            {
                                _logger.LogDebug("Failed to initialize the dsp handler");
                                initWasGood = false;
                                IsInitialized = false;
                            }
                        }
                        else
                        {
                            _dsp2Handler = _serviceProvider.GetRequiredService<Dsp2Handler>();
                            _dsp2Handler.IsInSimulationMode = IsInSimulationMode;

                            _dsp2Handler.ShotDataReceived += ShotDataReceived;

                            if (_dsp2Handler.Initialize(this))
                            {
                                _logger.LogDebug("The dsp handler has been initialized");
                                initWasGood = true;
                                IsInitialized = true;
                            }
                            else
                            {
                                _logger.LogDebug("Failed to initialize the dsp handler");
                                initWasGood = false;
                                IsInitialized = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("A(n) {ExceptionType} was caught while initializing the (DSP-based) tracking system. Details: {@Exception}", ex.GetType(), ex);
                    }
                }
            }
            else if (trackType == 2)
            {
                _tracks = ShotDetectionType.Linescan;

                try
                {
                    _logger.LogDebug("Initializing the linescan handler");

                    // Linescan switches on the Ion-armed linescan requirement in the settings and
                    // refreshes the form toggles that show it.
                    TortaNexSettings.RequireIonArmedLinescan = true;

                    if (_mainForm != null)
                    {
                        _mainForm.UpdateForcedArmedTriggerToggles();
                    }

                    _linescanHandler = _serviceProvider.GetRequiredService<LinescanHandler>();
                    _linescanHandler.IsInSimulationMode = IsInSimulationMode;

                    _linescanHandler.ShotDataReceived += ShotDataReceived;
                    if (_linescanHandler.Initialize(this, TortaNexSettings.LinescanSportType))
                    {
                        initWasGood = true;
                        IsInitialized = true;
                        _logger.LogDebug("The linescan handler has been initialized");
                    }
                    else
                    {
                        initWasGood = false;
                        IsInitialized = false;
                        _logger.LogDebug("Failed to initialize the linescan handler");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while initializing the (linescan-based) tracking system. Details: {@Exception}", ex.GetType(), ex);
                }
            }
            else if (trackType == 3)
            {
                _tracks = ShotDetectionType.Dummy;
                IsInitialized = true;
                initWasGood = true;
                _logger.LogDebug("Dummy tracking system initialized.");
            }
            else if (trackType == 4)
            {
                _tracks = ShotDetectionType.LaunchMonitor;

                // The launch monitor handler is created once and reused. It may already exist from
                // AssignLaunchMonitorClient.
                if (_launchMonitorHandler == null)
                {
                    _launchMonitorHandler = new LaunchMonitorHandler(this);
                    _launchMonitorHandler.ShotDataReceived += ShotDataReceived;
                    _launchMonitorHandler.BallStatusChanged += IonBallStatusChanged;
                }

                // Ready decides success. A launch monitor without a ready connection fails
                // initialization, but its handler is kept for later.
                if (_launchMonitorHandler.Ready)
                {
                    initWasGood = true;
                    IsInitialized = true;
                    _logger.LogDebug("LaunchMonitor initialized and ready.");
                }
                else
                {
                    initWasGood = false;
                    IsInitialized = false;
                    _logger.LogDebug("Failed to initialize LaunchMonitor system.");
                }
            }
            else
            {
                _logger.LogError("Tracking system being targeted: " + TortaNexSettings.TrackingDevice);
            }

            return initWasGood;
        }

        /// <summary>
        /// Records the active camera handler and passes it to the current tracks handler, so it
        /// must run after InitializeTrackingSystem has created that handler. Dummy and
        /// LaunchMonitor tracks receive nothing.
        /// </summary>
        private void SetCameraHandler(ISwingHandler cameraHandler)
        {
            _logger.LogTrace("SetCameraHandler called with the following args: [cameraHandler: {@CameraHandler}]", cameraHandler);

            _cameraHandler = cameraHandler;

            switch (_tracks)
            {
                case ShotDetectionType.Dsp:
                    if (_useValnoLorDirectionDspConnection)
                    {
                        if (_valnoLorHandler != null)
                        {
                            _valnoLorHandler.SetIonHandler(cameraHandler);
                        }
                    }
                    else
                    {
                        if (_dsp2Handler != null)
                        {
                            _dsp2Handler.SetIonHandler(cameraHandler);
                        }
                    }


                    break;
                case ShotDetectionType.Linescan:
                    if (_linescanHandler != null)
                    {
                        _linescanHandler.SetIonHandler(cameraHandler);
                    }

                    break;
            }
        }

        /// <summary>
        /// Clears types, flags, state and the dsp2, linescan, ion2 and ion3 references without
        /// shutting anything down, so callers stop the handlers first. The valnolor and
        /// launch-monitor references and the simulation, session and debugging fields are left as
        /// they are.
        /// </summary>
        private void ResetSystemToFresh()
        {
            _firstStartTrackingCalled = true;
            IsInitialized = false;
            _cameraInitialized = false;
            _currentPlayerRightHanded = true;
            _isInIonPuttingMode = false;
            _tracks = ShotDetectionType.None;
            _camera = SwingDetectionType.None;
            _forceCamera = 0;
            _systemState = 0;
            _dsp2Handler = null;
            _linescanHandler = null;
            _ion2Handler = null;
            _ion3Handler = null;
        }

        /// <summary>
        /// Every command is acknowledged to its sender before it is handled, including unknown
        /// commands and ones that then fail. Command names are matched case-insensitively, but
        /// message values such as right, left and on must match exactly.
        /// </summary>
        private void SystemCommandReceived(object sender, SystemCommandReceivedEventArgs e)
        {
            _logger.LogTrace("SystemCommandReceived called with the following args: [e: {@SystemCommandReceivedEventArgs}]", e);

            _server.SendMessageAck(e.ClientID, e.Command, AcknowledgeMessageType.Acknowledged);

            switch (e.Command.ToLower())
            {
                case "trackingstart":
                    StartWaitForShot();
                    break;
                case "trackingend":
                    StopWaitForShot(true);
                    break;
                // Anything other than left, including an empty message, selects right-handed.
                case "playerhanded":
                    if (e.Message == "right")
                    {
                        SetCameraPlayerHanded(true);
                    }
                    else if (e.Message == "left")
                    {
                        SetCameraPlayerHanded(false);
                    }
                    else
                    {
                        SetCameraPlayerHanded(true);
                    }
                    break;
                case "boothdata":
                    SendBoothDataMessage(e.ClientID);
                    break;

                case "ion3light":
                    SetIon3Led(e.Message == "on");
                    break;
                case "fovoffset":
                    // The message text is passed on without parsing.
                    MathHelper.SetFudgeOffset(e.Message);
                    break;
                case "setputtingmode":

                    // The expected payload is "bool-float-bool", for example "true-12.5-false",
                    // with a dot decimal on any machine. Malformed input makes Parse throw here,
                    // after the acknowledgement has already been sent.
                    var putting = e.Message.Split('-');
                    bool isPuttingMode = bool.Parse(putting[0]);
                    float distanceToPin = float.Parse(putting[1], CultureInfo.InvariantCulture);
                    bool forceIonPutting = bool.Parse(putting[2]);
                    SetIonPuttingMode(isPuttingMode, distanceToPin, forceIonPutting);
                    break;
                // A new session re-arms and makes the next successful start clear the stat viewer
                // again.
                case "startnewsession":
                    _firstStartTrackingCalled = true;
                    StartWaitForShot();
                    break;

                // Tells updater clients whether an update can go ahead, which is the case only
                // while tracking is not initialized. In that case, about a second later, the
                // system shuts down fully and the application closes.
                case "updateavailable":

                    var restartMessage = new { Type = "command", Message = "tortanexReadyForUpdate", ReadyForUpdate = !IsInitialized };

                    if (_server != null)
                    {
                        _server.BroadcastToType(JsonConvert.SerializeObject(restartMessage), ClientType.FSUpdater);
                    }

                    if (!IsInitialized)
                    {
                        Task.Run(() =>
                        {
                            Task.Delay(1000).Wait();
                            DisconnectSystem(true, true);
                        });
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Handles a tracks shot. It times delivery, clears the remembered start request so
        /// StopWaitForShot will not re-arm, and tells SwingCatHandler a shot began. It then
        /// computes the tracks result, broadcasts it, forwards it to managed games, and finally
        /// raises a not-detected ball status.
        /// </summary>
        private void SendShotMessage(ShotMessage shotMessage)
        {
            _logger.LogTrace("SendShotMessage triggered with the following args: [sm1: {@ShotMessage}]", shotMessage);
            
            _stopwatch = new Stopwatch();
            _stopwatch.Start();

            _startTrackingCommandReceived = false;
            _swingCatHandler.SendShotBegin();

            // The per-shot state is replaced here, and _firstPassCamData is reset so the next
            // update is treated as the first. A camera update for this shot that arrived before
            // the tracks message is parked in _fullShotMessage and kept.
            _fullShotMessage = _updateMessageReady ? _fullShotMessage : new FullShotMessage();
            _trackShotMessage = new ShotMessage();
            _firstPassCamData = _updateMessageReady;


            // Golf tracks are recomputed except when they come from a launch monitor, whose data
            // is used as sent. Multi-sport data goes through its own calculation.
            if (_trackingCalculationMode == TrackingCalculationMode.GolfShot && _tracks != ShotDetectionType.LaunchMonitor)
            {
                _trackShotMessage = CalculateGolfShot(shotMessage, false);
            }
            else if (_trackingCalculationMode == TrackingCalculationMode.MultiSportShot)
            {
                _trackShotMessage = CalculateMultiSportShot(shotMessage);
            }
            else
            {
                _trackShotMessage = shotMessage;
            }

            _trackShotMessage.SimID = TortaNexSettings.SimID;
            DistributeShotMessage(_trackShotMessage, true);
            _fullShotMessage.TracksMessage = _trackShotMessage;
            _managedGames.SendShotMessage(_trackShotMessage, false, false);

            // When this event carries no text, the form is reset to not ready. Because
            // DistributeShotMessage has just set _trackMessageSent, its broadcast is suppressed.
            IonBallStatusChanged(this,
                new BallStatusEventArgs(CameraBallDetectionStatus.NotDetected, (float) _camLineOffset));
        }

        /// <summary>
        /// Only the first camera update of a shot is calculated, stored, distributed, sent to
        /// managed games and logged to the cloud; later updates skip that block. Every update
        /// schedules StopWaitForShot(false) about a second later, and that call re-arms only if a
        /// start is still remembered.
        /// </summary>
        private void SendShotUpdateMessage(ShotMessage shotMessage, bool goodCamData, string source)
        {
            _logger.LogTrace("SendShotUpdateMessage called with the following args: [sm2: {@ShotMessage}, goodCamData: {GoodCamData}, source: {Source}]", shotMessage, goodCamData, source);
            _logger.LogDebug("A shot update message has been received from " + source);

            if (!_firstPassCamData)
            {
                _firstPassCamData = true;
                _cameraShotMessage = new ShotMessage();
                _fullShotMessage.CamMessageRaw = shotMessage;

                // Golf updates are computed on top of the tracks result, and launch monitor
                // updates pass through. In multi-sport mode with other tracks, the empty
                // ShotMessage from above is kept, and DistributeShotMessageUpdate broadcasts
                // nothing in that mode.
                if (_trackingCalculationMode == TrackingCalculationMode.GolfShot && _tracks != ShotDetectionType.LaunchMonitor)
                {
                    _cameraShotMessage = CalculateGolfShot(shotMessage, true);
                }
                else if (_tracks == ShotDetectionType.LaunchMonitor)
                {
                    _cameraShotMessage = shotMessage;
                }

                _fullShotMessage.CamMessage = _cameraShotMessage;
                DistributeShotMessage(_cameraShotMessage, false);
                // The club type for managed games is refreshed from the camera after each first
                // update.
                SetClubType();

                _managedGames.SendShotMessage(_cameraShotMessage, true, goodCamData);

                if (_internalTestingMode)
                {
                    FlagShotCompleteForInternalTestingOnly(_cameraShotMessage);
                }

                // This cloud record is the partial shot, with no completion;
                // ShotCompleteMessageReceived logs the full one later.
                var csm = new CloudShotMessage();
                csm.Type = "ShotMessageCloud";
                csm.CompletedMessage = null;
                csm.GameID = _server.PullGameIdForOnlyGameConnected();
                csm.ShotMessage = _cameraShotMessage;
                csm.SimID = TortaNexSettings.SimID;
                csm.SessionID = $"{_currentSessionId}";

                _logger.LogDebug("SM To Log: " + JsonConvert.SerializeObject(csm));
                _logger.LogInformation("Logging the following shot to the cloud: {@CloudShotMessage}", csm);

                Task.Run(() =>
                {
                    _adminDashboardClient.LogShotToCloudAsync(this, csm);
                });
            }


            Task.Run(() => {
                Task.Delay(1000).Wait();
                StopWaitForShot(false);
            });  //  1 second for update handling            
        }

        /// <summary>
        /// Keeps the order for clients within a shot: the tracks message goes out first. A camera
        /// update that arrives after it is broadcast on a background task. One that arrives before
        /// it only sets _updateMessageReady, and the tracks branch then sends the stored camera
        /// update from _fullShotMessage after the tracks message.
        /// </summary>
        private void DistributeShotMessage(ShotMessage shotMessage, bool trackMessage)
        {
            _logger.LogTrace("DistributeShotMessage called with the following args: [shotMessage: {@ShotMessage}, trackMessage: {TrackMessage}]", shotMessage, trackMessage);

            if (trackMessage)
            {
                //Distributes  the tracks message
                _mainForm.LogShotMessage(shotMessage, "SendShotMessage");
                // Marks when the tracks data was handed to clients.
                DSPTriggerEndTimestamp = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
                _logger.LogDebug($"The elapsed milliseconds between starting to send a shot and distributing the shot to connected clients is {_stopwatch.ElapsedMilliseconds}");
                _server.Broadcast(JsonConvert.SerializeObject(shotMessage), true);
                _trackMessageSent = true;

                if (_updateMessageReady)
                {
                    _updateMessageReady = false;
                    Task.Run(() => { DistributeShotMessageUpdate(_fullShotMessage.CamMessage); });
                }                
            }
            else
            {
                if (_trackMessageSent)
                {
                    trackMessage = false;
                    //  ION shot distributing here
                    Task.Run(() => { DistributeShotMessageUpdate(shotMessage); });
                }
                else
                {
                    _updateMessageReady = true;
                }
            }
        }

        /// <summary>
        /// Broadcasts the update it is given, while the form log shows the camera message stored in
        /// _fullShotMessage. Multi-sport mode sends no update to clients.
        /// </summary>
        private void DistributeShotMessageUpdate(ShotMessage shotMessage)
        {
            _logger.LogTrace("DistributeShotMessageUpdate called with the following args: [shotMessage: {@ShotMessage}]", shotMessage);

            //Distributes the update message
            if (_trackingCalculationMode != TrackingCalculationMode.MultiSportShot)
            {
                _logger.LogDebug($"The elapsed milliseconds between starting to send a shot and distributing a shot message update is {_stopwatch.ElapsedMilliseconds}");
                _mainForm.LogShotMessage(_fullShotMessage.CamMessage, "SendShotUpdateMessage");
                _server.Broadcast(JsonConvert.SerializeObject(shotMessage), true);
            }
        }

        /// <summary>
        /// Runs from the full constructor. The stage 1 sync must succeed first, or nothing is
        /// authenticated. The request carries the current time both as MathHelper's Unix timestamp
        /// and as a local yyyy-MM-dd HH:mm:ss.fff string, and it runs on a background task.
        /// </summary>
        private void AuthenticateWithServer()
        {
            _logger.LogTrace("AuthenticateWithServer called");

            var timestamp_Milli = MathHelper.DateTimeToUnixTimestamp(DateTime.Now);
            var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.Now.ToUnixTimeMilliseconds());
            var localTime = timestamp.ToLocalTime();
            var nowStr = localTime.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");

            try
            {
                if (SyncConfigFiles(1))
                {
                    if (_pgaShowAuthBypass)
                    {
                        ValidateConnection(true);
                    }
                    else
                    {
                        Task.Run(() => _adminDashboardClient.AuthenticateWithServer(this, timestamp_Milli, nowStr));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while authenticating with the server. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Example: with message debugging on and the rest off, the result is true. Turning message
        /// debugging off again gives false only if the other three are also off.
        /// </summary>
        private void SetDebuggingMode()
        {
            var actualValue = false;

            if (_internalTestingMode)
            {
                actualValue = true;
            }

            if (_ion3DebuggingMode)
            {
                actualValue = true;
            }

            if (_messageDebugging)
            {
                actualValue = true;
            }

            if (_internalDebugging)
            {
                actualValue = true;
            }

            _debuggingMode = actualValue;

            _mainForm?.DisplayDebuggingMode(_debuggingMode);
        }

        /// <summary>
        /// Arms for a simulated shot. The ion3 handler looks for a simulated shot and the tracks
        /// handler is armed, without waiting for initialization or updating the form.
        /// </summary>
        private void StartWaitingForSimShotTask()
        {
            if (_ion3Handler != null)
            {
                _ion3Handler.StartLookingForSimShot();
            }
            
            // Simulation start uses only the dsp2 handler for DSP tracks. A direct valnolor
            // connection is not armed in this mode.
            if (_tracks == ShotDetectionType.Dsp)
            {
                if (_dsp2Handler != null)
                {
                    _dsp2Handler.StartWaitingForShot();
                }
            }
            else if (_tracks == ShotDetectionType.Linescan)
            {
                if (_linescanHandler != null)
                {
                    _linescanHandler.StartWaitingForShot();
                }
            }
        }

        /// <summary>
        /// Mirror of the simulation start. Unlike StopWaitForShot, it leaves
        /// IsTrackingWaitingStopped, IsWaitingForShotAllowed and the start request unchanged and
        /// does not re-arm.
        /// </summary>
        private void StopWaitForSimShot()
        {
            if (_ion3Handler != null)
            {
                _ion3Handler.StopLookingForShot();
            }

            if (_tracks == ShotDetectionType.Dsp)
            {
                if (_dsp2Handler != null)
                {
                    _dsp2Handler.StopWaitingForShot();
                }
            }
            else if (_tracks == ShotDetectionType.Linescan)
            {
                if (_linescanHandler != null)
                {
                    _linescanHandler.StopWaitingForShot();
                }
            }

        }



        /// <summary>
        /// Builds a shot from speed, direction and launch angle, either random or copied from
        /// source. It fills the screen hit position and velocity from MathHelper using the
        /// configured tee-to-screen distance and tracking width. Random ranges are direction -5 to
        /// 5, speed 70 to 115 and launch angle 10 to 25. Every other field keeps its default, and
        /// source is required when generateFakeData is false.
        /// </summary>
        private ShotMessage CompileShotMessage(bool generateFakeData, ShotMessage source = null)
        {
            _logger.LogTrace("CompileShotMessage called with the following args: [generateFakeData: {GenerateFakeData}, source: {@Source}]", generateFakeData, source);

            var shotMessage = new ShotMessage();
            double screenCollisionX = 0;
            double screenCollisionY = 0;
            double velX = 0;
            double velY = 0;
            double velZ = 0;

            if (generateFakeData)
            {
                // Seeded from the current millisecond, so two calls within the same millisecond
                // produce the same shot.
                var rng = new Random(DateTime.Now.Millisecond);
                double directionMin = -5;
                double directionRange = 10;
                double ballSpeedMin = 70;
                double ballSpeedRange = 45;
                double launchAngleMin = 10;
                double launchAngleRange = 15;
                shotMessage.BallDirection =(float)(rng.NextDouble() * directionRange + directionMin);
                shotMessage.BallSpeed =  (float)(rng.NextDouble() * ballSpeedRange + ballSpeedMin);
                shotMessage.LaunchAngle = (float)(rng.NextDouble() * launchAngleRange + launchAngleMin);
            }
            else
            {
                shotMessage.BallDirection = source.BallDirection;
                shotMessage.BallSpeed = source.BallSpeed;
                shotMessage.LaunchAngle = source.LaunchAngle;
            }

            MathHelper.CalculateScreenPositionAndVelocityForShot(shotMessage.BallSpeed,
                shotMessage.BallDirection,
                shotMessage.LaunchAngle,
                TortaNexSettings.TrackingConfig.TeeToScreen,
                TortaNexSettings.TrackingConfig.TrackingWidth,
                out screenCollisionX,
                out screenCollisionY,
                out velX,
                out velY,
                out velZ);

            shotMessage.ScreenCollisionX = (float)screenCollisionX;
            shotMessage.ScreenCollisionY = (float)screenCollisionY;
            shotMessage.VelocityX = (float)velX;
            shotMessage.VelocityY = (float)velY;
            shotMessage.VelocityZ = (float)velZ;

            return shotMessage;
        }

        /// <summary>
        /// Repeats the last InitializeSystem arguments, except that the sport type is taken from
        /// the reloaded settings rather than from the saved call.
        /// </summary>
        private void InitializeSystemAfterFileResyncCall()
        {
            InitializeSystem(_tracksOnly, _internalTesting, _launchSwingViewer, _camUsed, _processName, TortaNexSettings.SportTargetType);
        }

        /// <summary>
        /// Attaches the command and shot-complete handlers, then starts the server with the lite
        /// flag. Exceptions are logged, and lite mode stays set.
        /// </summary>
        private void LiteModeSetup()
        {
            _liteMode = true;
            try
            {
                _server.SystemCommandReceived += SystemCommandReceived;
                _server.ShotCompleteReceived += ShotCompleteMessageReceived;

                _server.StartServer("FSI - LiteModeSetup", true, this);
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while setting up lite mode. Details: {@Exception}", ex.GetType(), ex);
            }
        }
    }
}
