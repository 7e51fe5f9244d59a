/*
 * Contract for the whole running system that servers, clients and UI call into: start-up, shutdown
 * and reconnection, shot waiting and the shot queue, licenses, client setup, game sessions, camera
 * and putting settings, and debugging toggles. Its state is exposed as properties, and several of
 * them can be written from outside, such as the shot-waiting flags and the DSP trigger timestamps.
 * ISocketServer exposes one through its Fsi property, and most IAdminDashboardClient calls take
 * one as an argument.
 */
using System.Collections.Generic;
using TortaNex.Config;
using TortaNex.Handlers;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using TortaNex.Tracking;
using TortaNex.Ui;
using SyslogDecode;

namespace TortaNex
{
    public interface IFullSystemInterface
    {
        bool IsInitialized { get; }

        bool IsInSimulationMode { get; }

        /// <summary>
        /// Read-only, while the two flags below can be set by callers.
        /// </summary>
        bool IsWaitingForShot { get; }
        bool IsWaitingForShotAllowed { get; set; }
        bool IsTrackingWaitingStopped { get; set; }

        bool UseIon3VideoPlayback { get; set; }

        TortaNexSettings TortaNexSettings { get; set; }

        TrackingConfiguration TrackingConfiguration { get; }

        double CurrentCamLineOffset { get; }

        long DSPTriggerStartTimestamp { get; set; }

        long DSPTriggerEndTimestamp { get; set; }

        /// <summary>
        /// A settable int property, not a method.
        /// </summary>
        int SetCurrentShotId { get; set; }

        bool PullingShotDataFromCloud { get; set; }

        bool IsGolfGameConnected { get; set; }

        bool IsShuttingDown { get; }

        /// <summary>
        /// Every parameter but the first two has a default, so a plain call starts Golf with camera
        /// 0, an empty process name and no swing viewer.
        /// </summary>
        bool InitializeSystem(bool tracksOnly, bool internalTesting, bool launchSwingViewer = false, int camUsed = 0, string processName = "", GameType gameType = GameType.Golf);

        void DisconnectSystem(bool shutdownSystem, bool shutdownApplication);

        void ForceShutdownOfSystem(int item);

        void ForceFullReconnectionOfSystem(string failureSource);

        bool SyncConfigFiles(int authStage, bool shutdownIfRunning = false);

        void SendBoothDataMessage(int targetClient);

        void SetSimModelFromTortaNexLite(TortaNexSettings tortaNexSettings);

        void SetIon3Led(bool on);

        void SendFakeEIFTest(string path);

        /// <summary>
        /// Has the EventHandler&lt;ShotCompleteReceivedEventArgs&gt; signature, so it can be
        /// subscribed directly to ISocketServer.ShotCompleteReceived.
        /// </summary>
        void ShotCompleteMessageReceived(object sender,
            ShotCompleteReceivedEventArgs e);

        void SendFile(string filePath, string fileName, long fileSize, FileTransferType type);

        void SetInternalTestingMode(bool on);

        void WipeStatViewerDisplay();

        void SetNodeConnected(bool conn);

        void UpdateLicense(License license);

        void UpdateLicensePack(List<License> licenses);

        License PullLicense(string key);

        void SetServerStartupStatus(ServerStartupTarget target, bool status);

        void SendPureMessage(string message);

        void SetLiteEIFMode(bool triggerEIF, string fileName);

        void CloseApplication(bool forceHardKill, string source);

        void RetrieveHardwareInfo();

        bool GetUseDirectValnoLor();

        void TriggerDSPOnlyLoad(bool load);

        /// <summary>
        /// With no argument, count is 100.
        /// </summary>
        void PullRandomShotFromCloud(int count = 100);

        void ReceiveFakeShotDataFromCloud(List<ShotMessage> shotsSource);

        ShotMessage PullNextMessageInShotQueue();

        int GetCurrentShotCounter();

        /// <summary>
        /// The defaults let a caller pass only the validity flag, and the stack trace then reads No
        /// stacktrace.
        /// </summary>
        void ValidateConnection(bool valid, string errorCode = "", string stackTrace = "No stacktrace");

        void ToggleInternalTestingMode();

        void ToggleIon3Debugging();

        void ToggleMessageDebugging();

        void ForceSetMessageDebugging(bool enable);

        void ToggleInternalDebugging();

        void FireFakeLiteErrorMessage(ErrorCommMessage ecm);

        void SetupNewClient(IClient client, bool remove = false);

        IClient RefreshClient(int clientId);

        void LogGameSession(GameSession gameSession, bool start);

        void UpdateCurrentGameSession(int id);

        /// <summary>
        /// The second message is optional and defaults to null.
        /// </summary>
        void SendAutoShooterMessages(ShotMessage shotMessage, ShotMessage shotMessage2 = null);

        void UpdateShotDatabaseId(int id);

        void StartWaitForShot();

        void StopWaitForShot(bool forceStop);

        void AssignLaunchMonitorClient(IClient client);

        void FunnelLaunchMonitorMessage(string message);

        void ShutdownLaunchMonitorConnection(int clientId);

        void TriggerIonBallStatusFromLite(int camTarget, double camOffset);

        void SetCameraPlayerHanded(bool rightHanded);

        bool CheckPlayerRightHanded();

        /// <summary>
        /// Returns a bool, and forceIonPutting defaults to false.
        /// </summary>
        bool SetIonPuttingMode(bool enabled, float distanceToPinFeet, bool forceIonPutting = false);

        int CheckNumCameras();

        /// <summary>
        /// Another event-handler signature, this one taking HardwareExceptionThrownEventArgs.
        /// </summary>
        void CameraHardwareException(object sender, HardwareExceptionThrownEventArgs e);
    }
}
