/*
 * Keeps the core's window in step with the tracking system and forwards the user's actions to it.
 * Callers on other threads update it through methods that pass their work to OnUi; the application
 * log takes another route, queued by the log handler's event and drained into the list by a 100 ms
 * UI timer. The buttons, the forced-armed check boxes and the Debug menu all act on Fsi, which is
 * set after construction. The menu checks it for null, while the buttons and check boxes need it
 * set before the user clicks them. The shot count lives in a field, so callers can read it without
 * the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TortaNex.Config;
using TortaNex.Logger;
using TortaNex.Messaging.Models;
using TortaNex.Server;

namespace TortaNex.Ui
{
    /// <summary>
    /// The core's window in Normal mode: the system state, the controls that start and stop the
    /// tracking system, the connected clients, the shot log and the application log. Its members
    /// are called from socket, device and pool threads, so each one runs itself on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Filled from any thread by the log handler's event and emptied only by ShowLogLines, so
        /// LogListBox is touched on the UI thread alone.
        /// </summary>
        private readonly ConcurrentQueue<string> _logLines = new ConcurrentQueue<string>();
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and ShowLogLines needs no
        /// OnUi; the 100 ms interval adds lines to the view in batches.
        /// </summary>
        private readonly Timer _logTimer = new Timer { Interval = 100 };
        /// <summary>
        /// Written by UpdateTotalShots on the caller's thread and read by GetCurrentShotCount; the
        /// label shows a copy of it.
        /// </summary>
        private int _totalShots;

        /// <summary>
        /// Each starting text matches what the setters below show for the off state, such as "Not
        /// initialized" for SetInitialized(false).
        /// </summary>
        internal readonly Label StatusLabel = new Label { Text = "Standby" };
        internal readonly Label BallStatusLabel = new Label { Text = "None" };
        internal readonly Label TrackingModeLabel = new Label { Text = "" };
        internal readonly Label InitializedLabel = new Label { Text = "Not initialized" };
        internal readonly Label ArmedLabel = new Label { Text = "Not armed" };
        internal readonly Label NodeLabel = new Label { Text = "No node" };
        internal readonly Label TotalShotsLabel = new Label { Text = "Shots: 0" };
        /// <summary>
        /// These red mode labels stay hidden until the matching Display method is called with true.
        /// </summary>
        internal readonly Label TestingModeLabel = new Label { Text = "TESTING MODE", ForeColor = Color.Red, Visible = false };
        internal readonly Label Ion3DebugModeLabel = new Label { Text = "ION3 DEBUGGING", ForeColor = Color.Red, Visible = false };
        internal readonly Label MessageDebuggingLabel = new Label { Text = "MESSAGE DEBUGGING", ForeColor = Color.Red, Visible = false };
        internal readonly Label DebuggingModeLabel = new Label { Text = "DEBUGGING", ForeColor = Color.Red, Visible = false };
        internal readonly Button InitializeButton = new Button { Text = "Initialize" };
        internal readonly Button DisconnectButton = new Button { Text = "Disconnect" };
        internal readonly CheckBox SimulationTestModeCheckBox = new CheckBox { Text = "Simulation test mode" };
        internal readonly CheckBox ValnoLorDirectCheckBox = new CheckBox { Text = "ValnoLor direct" };
        internal readonly CheckBox RequireIonArmedTracksCheckBox = new CheckBox { Text = "Require Ion armed (tracks)" };
        internal readonly CheckBox RequireIonArmedLinescanCheckBox = new CheckBox { Text = "Require Ion armed (linescan)" };
        internal readonly ListBox ClientListBox = new ListBox { FormattingEnabled = true };
        internal readonly ListBox ShotLogListBox = new ListBox { HorizontalScrollbar = true };
        internal readonly ListBox LogListBox = new ListBox { HorizontalScrollbar = true };
        internal readonly NotifyIcon NotifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "TortaNex" };
        internal readonly ToolStripMenuItem InternalTestingMenuItem = new ToolStripMenuItem("Internal testing mode");
        internal readonly ToolStripMenuItem Ion3DebuggingMenuItem = new ToolStripMenuItem("Ion3 debugging");
        internal readonly ToolStripMenuItem MessageDebuggingMenuItem = new ToolStripMenuItem("Message debugging");
        internal readonly ToolStripMenuItem InternalDebuggingMenuItem = new ToolStripMenuItem("Internal debugging");

        /// <summary>
        /// Set after the constructor; the Load handler reads the forced-armed settings from it when
        /// the window first loads.
        /// </summary>
        public IFullSystemInterface Fsi { get; set; }

        public MainForm(ILogger<MainForm> logger, INotificationHandler<AppLogNotification> logNotifications)
        {
            _logger = logger;
            Text = "TortaNex";
            ClientSize = new Size(900, 600);

            var debugMenu = new ToolStripMenuItem("Debug");
            debugMenu.DropDownItems.AddRange(new ToolStripItem[] { InternalTestingMenuItem, Ion3DebuggingMenuItem, MessageDebuggingMenuItem, InternalDebuggingMenuItem });
            // With Fsi still null a menu click does nothing.
            InternalTestingMenuItem.Click += (s, e) => Fsi?.ToggleInternalTestingMode();
            Ion3DebuggingMenuItem.Click += (s, e) => Fsi?.ToggleIon3Debugging();
            MessageDebuggingMenuItem.Click += (s, e) => Fsi?.ToggleMessageDebugging();
            InternalDebuggingMenuItem.Click += (s, e) => Fsi?.ToggleInternalDebugging();
            var menu = new MenuStrip();
            menu.Items.Add(debugMenu);
            MainMenuStrip = menu;

            InitializeButton.Click += InitializeButton_Click;
            DisconnectButton.Click += DisconnectButton_Click;
            // Click is raised only by the user, not by setting Checked in code, so loading the
            // settings into the box does not save them again; Checked already holds the new state
            // when the handler runs.
            RequireIonArmedTracksCheckBox.Click += (s, e) => SaveForcedArmedTriggerToggle(settings => settings.RequireIonArmedTracks = RequireIonArmedTracksCheckBox.Checked);
            RequireIonArmedLinescanCheckBox.Click += (s, e) => SaveForcedArmedTriggerToggle(settings => settings.RequireIonArmedLinescan = RequireIonArmedLinescanCheckBox.Checked);
            // The list holds the IClient objects themselves, shown as "id: type ip", so
            // RemoveClientFromList can match them by ClientId; other items keep their default
            // text.
            ClientListBox.Format += (s, e) => e.Value = e.ListItem is IClient c ? $"{c.ClientId}: {c.Type} {c.IpAddress}" : e.Value;

            // Seventeen controls, 24 px high, stacked every 28 px from y = 30 below the menu: the
            // last starts at 30 + 16 × 28 = 478 and ends at 502, inside the 600 px client height.
            var y = 30;
            foreach (var control in new Control[] { StatusLabel, BallStatusLabel, TrackingModeLabel, InitializedLabel, ArmedLabel, NodeLabel, TotalShotsLabel, InitializeButton, DisconnectButton, SimulationTestModeCheckBox, ValnoLorDirectCheckBox, RequireIonArmedTracksCheckBox, RequireIonArmedLinescanCheckBox, TestingModeLabel, Ion3DebugModeLabel, MessageDebuggingLabel, DebuggingModeLabel })
            {
                control.SetBounds(10, y, 220, 24);
                y += 28;
            }
            // The right column spans x 240 to 890, with the three lists at y 30–130, 140–320 and
            // 330–590.
            ClientListBox.SetBounds(240, 30, 650, 100);
            ShotLogListBox.SetBounds(240, 140, 650, 180);
            LogListBox.SetBounds(240, 330, 650, 260);
            // The menu strip must be in Controls to appear; setting MainMenuStrip alone does not
            // show it.
            Controls.AddRange(new Control[] { menu, StatusLabel, BallStatusLabel, TrackingModeLabel, InitializedLabel, ArmedLabel, NodeLabel, TotalShotsLabel, InitializeButton, DisconnectButton, SimulationTestModeCheckBox, ValnoLorDirectCheckBox, RequireIonArmedTracksCheckBox, RequireIonArmedLinescanCheckBox, TestingModeLabel, Ion3DebugModeLabel, MessageDebuggingLabel, DebuggingModeLabel, ClientListBox, ShotLogListBox, LogListBox });

            // The application log, from the start of the program on. Lines arrive on any thread
            // and are moved to the view on the UI thread.
            var handler = (AppLogNotificationHandler)logNotifications;
            // Lines logged before the window existed are queued first, so the view starts with the
            // history and then gets new lines.
            foreach (var notification in handler.Notifications.ToArray())
            {
                _logLines.Enqueue(notification.Message);
            }
            // Raised on whatever thread logs, so it only enqueues.
            handler.NotificationReceived += (s, e) => _logLines.Enqueue(e.Notification.Message);
            _logTimer.Tick += (s, e) => ShowLogLines();
            _logTimer.Start();

            // Reading the settings at Load rather than in the constructor lets Fsi be set between
            // the two.
            Load += (s, e) => UpdateForcedArmedTriggerToggles();
            FormClosed += (s, e) =>
            {
                // Stopping the timer keeps ShowLogLines from running on a closed form, and
                // disposing the icon removes it from the notification area.
                _logTimer.Stop();
                NotifyIcon.Dispose();
            };
        }

        public void UpdateStatus(string status) => this.OnUi(() => StatusLabel.Text = status);

        public void UpdateBallStatus(string status) => this.OnUi(() => BallStatusLabel.Text = status);

        public void UpdateTrackingMode(string mode) => this.OnUi(() => TrackingModeLabel.Text = mode);

        public void SetInitialized(bool initialized) => this.OnUi(() => InitializedLabel.Text = initialized ? "Initialized" : "Not initialized");

        public void SetArmed(bool armed) => this.OnUi(() => ArmedLabel.Text = armed ? "Armed" : "Not armed");

        /// <summary>
        /// True disables that button, false enables it.
        /// </summary>
        public void DisableButtons(bool initialize, bool disconnect) => this.OnUi(() =>
        {
            // The flags say what to disable, so each one is inverted into Enabled.
            InitializeButton.Enabled = !initialize;
            DisconnectButton.Enabled = !disconnect;
        });

        /// <summary>
        /// Reads the box directly on the caller's thread, without OnUi.
        /// </summary>
        public bool CheckUseSimulationTestMode_CB() => SimulationTestModeCheckBox.Checked;

        public bool GetUseValnoLorDirect() => ValnoLorDirectCheckBox.Checked;

        public int GetCurrentShotCount() => _totalShots;

        public void UpdateTotalShots(bool increment)
        {
            // True adds one, and false resets the count: after three shots, false makes it 0 and
            // the label "Shots: 0".
            _totalShots = increment ? _totalShots + 1 : 0;
            // The lambda may run later through BeginInvoke, so it shows this call's value rather
            // than whatever the field holds by then.
            var total = _totalShots;
            this.OnUi(() => TotalShotsLabel.Text = $"Shots: {total}");
        }

        /// <summary>
        /// The whole shot is written as JSON after the source name.
        /// </summary>
        public void LogShotMessage(ShotMessage shotMessage, string source) => AddShotLogLine($"{source}: {JsonConvert.SerializeObject(shotMessage)}");

        public void LogShotCompleteMessage(ShotCompleteMessage shotComplete, ShotMessage camMessage) => AddShotLogLine($"ShotComplete: {JsonConvert.SerializeObject(shotComplete)} for {JsonConvert.SerializeObject(camMessage)}");

        public void AddClientToList(IClient client) => this.OnUi(() => ClientListBox.Items.Add(client));

        public void RemoveClientFromList(IClient client) => this.OnUi(() =>
        {
            // Walking from the end keeps RemoveAt from shifting entries not yet checked, so every
            // entry with that ClientId goes, duplicates included.
            for (var i = ClientListBox.Items.Count - 1; i >= 0; i--)
            {
                if (((IClient)ClientListBox.Items[i]).ClientId == client.ClientId)
                {
                    ClientListBox.Items.RemoveAt(i);
                }
            }
        });

        public void SetNodeConnected(bool connected) => this.OnUi(() => NodeLabel.Text = connected ? "Node connected" : "No node");

        public void DisplayToast(string title, string text, ToolTipIcon icon, int timeout) => this.OnUi(() =>
        {
            // The tray icon must be visible for a balloon to show; it stays visible after the
            // first toast, and timeout is in milliseconds.
            NotifyIcon.Visible = true;
            NotifyIcon.ShowBalloonTip(timeout, title, text, icon);
        });

        public void DisplayTestingModeLabel(bool on) => this.OnUi(() => TestingModeLabel.Visible = on);

        public void DisplayIon3DebugModeLabel(bool on) => this.OnUi(() => Ion3DebugModeLabel.Visible = on);

        public void DisplayMessageDebugging(bool on) => this.OnUi(() => MessageDebuggingLabel.Visible = on);

        public void DisplayDebuggingMode(bool on) => this.OnUi(() => DebuggingModeLabel.Visible = on);

        public void DisplayOutdatedVersionsDialog(List<SoftwareVersionCheckData> softwareRequirements) => this.OnUi(() =>
        {
            // One line per requirement; an empty list gives an empty dialog.
            var list = new ListBox { Dock = DockStyle.Fill };
            foreach (var requirement in softwareRequirements)
            {
                list.Items.Add($"{requirement.Product}: {requirement.CurrentVersion} (minimum {requirement.MinimumVersion})");
            }

            var dialog = new Form { Text = "Outdated software", ClientSize = new Size(400, 150) };
            dialog.Controls.Add(list);
            // Show, not ShowDialog, so the UI thread is not blocked while the dialog is open.
            dialog.Show();
        });

        /// <summary>
        /// Shows the forced-armed settings of the loaded configuration; there are none to show
        /// before the system interface is set.
        /// </summary>
        public void UpdateForcedArmedTriggerToggles() => this.OnUi(() =>
        {
            if (Fsi?.TortaNexSettings != null)
            {
                RequireIonArmedTracksCheckBox.Checked = Fsi.TortaNexSettings.RequireIonArmedTracks;
                RequireIonArmedLinescanCheckBox.Checked = Fsi.TortaNexSettings.RequireIonArmedLinescan;
            }
        });

        public void ExitApp(bool forceHardKill) => this.OnUi(() =>
        {
            // Disposed first because Environment.Exit ends the process without closing the form,
            // so FormClosed would not remove the icon.
            NotifyIcon.Dispose();
            if (forceHardKill)
            {
                // Ends the process at once with exit code 0, so Application.Exit is not reached.
                Environment.Exit(0);
            }

            // Closes the forms and ends the message loop, which raises FormClosed.
            Application.Exit();
        });

        private void InitializeButton_Click(object sender, EventArgs e)
        {
            try
            {
                Fsi.InitializeSystem(false, false);
            }
            catch (Exception ex)
            {
                // Logged with code 2.311 instead of escaping the click handler into the message
                // loop.
                _logger.LogError("Code 2.311. A(n) {ExceptionType} was caught while initializing the tracking/camera systems. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            Fsi.DisconnectSystem(false, false);
        }

        private void SaveForcedArmedTriggerToggle(Action<TortaNexSettings> apply)
        {
            // Changes the shared settings object held by Fsi, then writes all of the settings to
            // JSON.
            apply(Fsi.TortaNexSettings);
            Fsi.TortaNexSettings.SaveToJson();
        }

        private void ShowLogLines()
        {
            // Drains everything queued since the last tick.
            while (_logLines.TryDequeue(out var line))
            {
                // Items.Add returns the new index, and making it TopIndex scrolls to the newest
                // line; TrimEnd drops trailing whitespace such as a line break.
                LogListBox.TopIndex = LogListBox.Items.Add(line.TrimEnd());
            }
        }

        /// <summary>
        /// Same scrolling as the application log, but through OnUi because shot lines come from
        /// other threads.
        /// </summary>
        private void AddShotLogLine(string line) => this.OnUi(() => ShotLogListBox.TopIndex = ShotLogListBox.Items.Add(line));
    }
}
