/*
 * Checks once a second, on a background task, which of the game processes in _games are running,
 * and reacts when one starts or stops. E6 Connect gets a connection through
 * E6ConnectCommunication, while GCS and GCR have every node process killed and the SimGlue
 * executable relaunched. When a game stops, its helpers are disconnected or killed and the watch
 * is restarted. The restart waits for the old loop to end, kills the helpers, pauses a second and
 * starts polling again. The _isWatching and _watchForGames flags, _games and _simGlueProc are
 * shared between the caller's thread and these tasks without locks. Fsi must be set before
 * watching starts, and outgoing E6 messages are dropped unless _e6c exists and is connected.
 */
using TortaNex.E6Connect;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using TortaNex.Ui;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using static TortaNex.E6Connect.E6ConnectCommunication;

namespace TortaNex.Handlers
{
    internal class ManagedGames
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// True from just before the watch task starts until that task ends. RestartTheWatch spins
        /// on it.
        /// </summary>
        private bool _isWatching;
        /// <summary>
        /// Loop condition of the watch task; clearing it ends the loop after the current pass and
        /// its one-second delay.
        /// </summary>
        private bool _watchForGames;
        private Task _gameWatchTask;
        /// <summary>
        /// Handle to the last SimGlue started; GCS and GCR share it, and only this process is
        /// killed by handle, while node processes are killed by name.
        /// </summary>
        private Process _simGlueProc;
        /// <summary>
        /// Keyed by GameID 0 to 2, the same ids ManageGame switches on.
        /// </summary>
        private Dictionary<int, ManagedGame> _games = new Dictionary<int, ManagedGame>();
        private readonly float _fovOffsetDefault = 20;

        private E6ConnectCommunication _e6c;

        /// <summary>
        /// Passed through to E6ConnectCommunication.SendFormattedMessage to choose the outgoing
        /// message kind.
        /// </summary>
        public enum E6CCommand { SendShotMessage, SendUpdateShotMessage, SendBallStatusMessage, SendUpdateBoothDataMessage, GetEnvironmentData, SetClubTypeMessage }


        public bool E6CIsRunning => _e6c != null && _e6c.Connected;

        /// <summary>
        /// Must be assigned before StartWatchingForGames, because CompileGamesList and the watch
        /// loop dereference it.
        /// </summary>
        public IFullSystemInterface Fsi { get; set; }

        public MainForm Form { get; set; }

        public ManagedGames(ILogger<ManagedGames> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public void StartWatchingForGames(string source)
        {
            // Set before StartTheWatch so the new loop's first condition check passes.
            _watchForGames = true;
            // Replaces _games with fresh entries even when a watch is already running and
            // StartTheWatch then returns early.
            CompileGamesList();
            StartTheWatch(source);
        }

        public void StopWatchingForGames()
        {
            _watchForGames = false;
            // Kills SimGlue and node right away instead of waiting for the loop to notice the
            // cleared flag.
            KillAnyRunningProcesses();
        }

        public void UpdateBoothDataToManagedGames()
        {
            if ((_e6c != null) && _e6c.Connected)
            {
                _e6c.UpdateBoothData();
                Fsi.StartWaitForShot();
            }
        }

        public void UpdateManagedGameList()
        {
            // A running loop is restarted on a background task; otherwise helpers are killed and a
            // fresh watch starts at once.
            if (_isWatching) RestartTheWatch();
            else
            {
                _watchForGames = false;
                StopWatchingForGames();
                StartWatchingForGames("UpdateManagedGameList");
            }
        }

        public void SendShotMessage(ShotMessage sm, bool updateMessage, bool goodCamData)
        {
            var shotMessage = JsonConvert.SerializeObject(sm);
            // Goes through SendE6CMessage, so the shot is silently dropped when E6 Connect is not
            // connected.
            SendE6CMessage(updateMessage ? E6CCommand.SendUpdateShotMessage : E6CCommand.SendShotMessage, shotMessage, goodCamData);
        }

        public void SendBallStatusMessage(string msg)
        {
            SendE6CMessage(E6CCommand.SendBallStatusMessage, msg);
        }

        public void SendE6CCommand(E6CCommand cmd)
        {
            // Only GetEnvironmentData is handled; every other command is ignored.
            if (cmd == E6CCommand.GetEnvironmentData)
            {
                SendE6CMessage(cmd, "{\"Type\":\"GetEnvironmentData\"}");
                return;
            }
        }

        public void SetIonPutting(bool enabled)
        {
            // Needs only an existing _e6c, not a live connection as the send helpers do.
            if (_e6c != null)
            {
                _e6c.IonPuttingEnabled = enabled;
                _e6c.SendConfigDataMessage(enabled);
            }
        }

        public void SetClubType(string clubName)
        {
            // The club name is sent as the message body as given, not wrapped in JSON.
            SendE6CMessage(E6CCommand.SetClubTypeMessage, clubName);
        }

        public void AttemptE6CConnection(bool connect)
        {
            ManageE6Connect(connect);
        }

        /// <summary>
        /// Process.GetProcessesByName takes the name without the .exe extension.
        /// </summary>
        public static bool CheckIfProcessRunning(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            return processes.Length != 0;
        }

        public void StartHiddenProcess(string fullPath)
        {
            _logger.LogDebug("Starting hidden process for: " + fullPath);

            // A missing file is skipped without a log entry, and the started process is not kept,
            // so this class cannot kill it later.
            if (File.Exists(fullPath))
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = fullPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                var proc = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                proc.Start();
            }
        }

        public void StartSimGlue(string fullPath)
        {
            _logger.LogDebug("Starting hidden process simglue, full path: " + fullPath);

            // If the file is missing, _simGlueProc keeps any earlier handle.
            if (File.Exists(fullPath))
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = fullPath,
                    WorkingDirectory = Path.GetDirectoryName(fullPath),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Overwrites the earlier handle, so a SimGlue started before can no longer be
                // killed by handle.
                _simGlueProc = new Process { StartInfo = startInfo };
                _simGlueProc.Start();
            }
        }

        private void CompileGamesList()
        {
            // The E6 Connect process name is fixed, while the GCS and GCR names come from
            // settings.
            _games = new Dictionary<int, ManagedGame>
            {
                { 0, new ManagedGame("E6 Connect", "E6Connect", 0, _fovOffsetDefault) },
                { 1, new ManagedGame("GCS", Fsi.TortaNexSettings.GCSProcessName, 1, _fovOffsetDefault) },
                { 2, new ManagedGame("GCR", Fsi.TortaNexSettings.GCRProcessName, 2, _fovOffsetDefault) }
            };
        }

        private void RestartTheWatch()
        {
            // Clearing the flag makes the current loop exit; the task below waits for it.
            _watchForGames = false;

            Task.Run(() =>
            {
                // Busy-waits until the watch task clears _isWatching, at most about one poll
                // interval plus the time of a pass.
                while (_isWatching)
                {
                }

                KillAnyRunningProcesses();
                Task.Delay(1000).Wait();
                StartWatchingForGames("RestartTheWatch");
            });
        }

        private void StartTheWatch(string callingSource)
        {
            if (_isWatching)
            {
                _logger.LogDebug("Halted duplicate watching attempt called from " + callingSource);
                return;
            }

            _logger.LogDebug("Starting to watch for managed games from " + callingSource);

            // Set before the task starts, so a second start request is halted above.
            _isWatching = true;
            // Example: GCS's IsRunning is false and the user launches it. On the next pass running
            // is true, so IsRunning becomes true and ManageGame(1, true) kills node and starts
            // SimGlue.
            _gameWatchTask = Task.Run(() =>
            {
                try
                {
                    Fsi.SetServerStartupStatus(ServerStartupTarget.ManagedGamesServer, true);
                    while (_watchForGames)
                    {
                        foreach (var key in _games.Keys)
                        {
                            var running = false;
                            try
                            {
                                // Null, empty or "None" names are skipped, so a game can be turned
                                // off in settings by naming it "None".
                                if (_games[key].ProcessName != null && _games[key].ProcessName != "None" &&
                                    _games[key].ProcessName.Length > 0)
                                {

                                    if (Process.GetProcessesByName(_games[key].ProcessName).Length != 0)
                                    {
                                        running = true;
                                    }

                                    // Only a change of state acts; a game that stays up or stays
                                    // down causes nothing.
                                    if (running != _games[key].IsRunning)
                                    {
                                        _logger.LogDebug($"Process status change. Game: {_games[key].ProcessName} IsRunning: {_games[key].IsRunning} running: {running}");
                                        _games[key].IsRunning = running;
                                        // Runs synchronously on the watch thread, but every path
                                        // it takes hands its slow work to another task.
                                        ManageGame(_games[key].GameID, running); //start up or close down respective games as needed
                                    }
                                }
                            }
                            catch (NullReferenceException nex)
                            {
                                // Only a NullReferenceException is caught here; the status is set
                                // to false and the loop moves on to the next game.
                                _logger.LogError("A(n) {ExceptionType} was caught while inspecting managed game processes. Details: {@Exception}", nex.GetType(), nex);
                                Fsi.SetServerStartupStatus(ServerStartupTarget.ManagedGamesServer, false);
                            }
                        }

                        // Sets the poll interval and bounds how long RestartTheWatch spins.
                        Task.Delay(1000).Wait();
                    }

                    _logger.LogDebug("Done watching for Managed Games");
                }
                catch (Exception ex)
                {
                    // Any other exception ends the loop for good until something starts the watch
                    // again.
                    _logger.LogError("A(n) {ExceptionType} was caught while watching for managed games. Details: {@Exception}", ex.GetType(), ex);
                    Fsi.SetServerStartupStatus(ServerStartupTarget.ManagedGamesServer, false);
                }

                // Reached both after a normal exit and after an exception, so a later
                // StartTheWatch is not blocked by the duplicate guard.
                _isWatching = false;
            });
        }

        private void ManageGame(int gameId, bool launch)
        {
            // Ids other than 0 to 2 are ignored.
            switch (gameId)
            {
                case 0:
                    ManageE6Connect(launch);
                    break;

                case 1:
                    ManageGCS(launch);
                    break;

                case 2:
                    ManageGCR(launch);
                    break;
            }
        }

        private void KillAnyRunningProcesses()
        {
            if (_simGlueProc != null)
            {
                try
                {
                    // Process.Kill throws InvalidOperationException when the process has already
                    // exited, which is ignored here.
                    _simGlueProc.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }

            //if process node is still running, kill it too
            if (CheckIfProcessRunning("node"))
            {
                // Kills every process named node on the machine, not only the ones this class
                // started.
                var processes = Process.GetProcessesByName("node");
                foreach (var p in processes)
                {
                    _logger.LogDebug("KILLING SIM GLUE NODE.JS ENVIRONMENT ON EXIT");
                    p.Kill();
                }
            }
        }

        private static void ManageE616(bool connect)
        {
        }

        private void ManageE6Connect(bool connect)
        {
            if (connect)
            {
                // Runs off the watch thread; after wiring Fsi, the shot-complete event and the
                // connection callback, it waits 4 seconds before StartConnection.
                Task.Run(() =>
                {
                    // Applies the FOV offset of entry 0, the default of 20 given in
                    // CompileGamesList.
                    MathHelper.SetFudgeOffset(_games[0].FOVOffsetDefault);
                    _e6c = _serviceProvider.GetRequiredService<E6ConnectCommunication>();
                    _e6c.Fsi = Fsi;
                    _e6c.ShotCompleteReceived += Fsi.ShotCompleteMessageReceived;
                    _e6c.SetConnectedDelegate(E6CConnectionResult);
                    Task.Delay(4000).Wait();
                    _e6c.StartConnection();
                });
            }
            else
            {
                //shut down e6connect
                _e6c.DisconnectConnection();
                Fsi.DisconnectSystem(false, false);
                RestartTheWatch();
            }
        }

        /// <summary>
        /// Given to SetConnectedDelegate; both arguments are ignored.
        /// </summary>
        private void E6CConnectionResult(bool success, string message)
        {
        }

        private void SendE6CMessage(E6CCommand cmd, string jsonMessage, bool goodCamData = false)
        {
            // Drops the message with no error or queueing when there is no connected _e6c.
            if ((_e6c != null) && _e6c.Connected) _e6c.SendFormattedMessage(cmd, jsonMessage, goodCamData);
        }

        private void ManageGCS(bool connect)
        {
            if (connect)
            {
                // Clears any leftover node processes before relaunching SimGlue from the settings
                // path.
                Task.Run(() =>
                {
                    if (CheckIfProcessRunning("node"))
                    {
                        var processes = Process.GetProcessesByName("node");
                        foreach (var p in processes)
                        {
                            _logger.LogDebug("KILLING SIM GLUE NODE.JS ENVIRONMENT");
                            p.Kill();
                        }
                    }

                    StartSimGlue(Fsi.TortaNexSettings.SimGluePath);
                });
            }
            else
            {
                // Both kills share one try, so an InvalidOperationException from killing SimGlue
                // skips the node kills after it.
                try
                {
                    if (_simGlueProc != null)
                    {
                        _logger.LogDebug("Terminating SimGlue.");
                        _simGlueProc.Kill();
                    }

                    if (CheckIfProcessRunning("node"))
                    {
                        var processes = Process.GetProcessesByName("node");
                        foreach (var p in processes)
                        {
                            p.Kill();
                        }
                    }
                }
                catch (InvalidOperationException iex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while disconnecting sim glue. Details: {@Exception}", iex.GetType(), iex);
                }

                _games[1].IsRunning = false;
                // Restarts the watch with a fresh game list, so the next start of GCS is again
                // seen as a change of state.
                RestartTheWatch();
            }
        }

        /// <summary>
        /// Same steps as ManageGCS, resetting entry 2 instead of entry 1; both use the same SimGlue
        /// path and handle.
        /// </summary>
        private void ManageGCR(bool connect)
        {
            if (connect)
            {
                Task.Run(() =>
                {
                    if (CheckIfProcessRunning("node"))
                    {
                        var processes = Process.GetProcessesByName("node");
                        foreach (var p in processes)
                        {
                            _logger.LogDebug("KILLING SIM GLUE NODE.JS ENVIRONMENT");
                            p.Kill();
                        }
                    }
                    StartSimGlue(Fsi.TortaNexSettings.SimGluePath);
                });
            }
            else
            {
                try
                {
                    if (_simGlueProc != null)
                    {
                        _logger.LogDebug("Terminating SimGlue");
                        _simGlueProc.Kill();
                    }

                    if (CheckIfProcessRunning("node"))
                    {
                        var processes = Process.GetProcessesByName("node");
                        foreach (var p in processes)
                        {
                            _logger.LogDebug("KILLING SIM GLUE NODE.JS ENVIRONMENT ON EXIT");
                            p.Kill();
                        }
                    }
                }
                catch (InvalidOperationException iex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while disconnecting sim glue. Details: {@Exception}", iex.GetType(), iex);
                }


                _games[2].IsRunning = false;
                RestartTheWatch();
            }
        }
    }
}
