/*
 * Starts the application in normal mode and checks that the settings load and the status shows. It
 * also checks the initialise and disconnect buttons, the testing and message-debugging menu
 * toggles and their labels, and that log lines reach the log list. Every test writes the default
 * settings before it starts the core.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TortaNex.Tests
{
    public class StartTests
    {
        [Fact]
        public void Normal_start_loads_the_example_settings_and_shows_the_state()
        {
            Core.WriteSettings();
            using var core = Core.Start("RuntimeMode=Normal");

            // These values come from the default settings that Core.WriteSettings writes. The JSON
            // config file exists after the start.
            Assert.Equal("test", core.Fsi.TortaNexSettings.TrackingDevice);
            Assert.Equal(1, core.Fsi.TortaNexSettings.SimID);
            Assert.Equal(120.0, core.Fsi.TrackingConfiguration.TeeToScreen);
            Assert.Equal("Standby", core.OnUi(() => core.MainForm.StatusLabel.Text));
            Assert.True(File.Exists(FileHelper.JsonConfigPath));
        }

        [Fact]
        public void Initialize_and_disconnect_buttons_drive_the_test_devices()
        {
            Core.WriteSettings();
            using var core = Core.Start("RuntimeMode=Normal");
            core.Fsi.ValidateConnection(true);

            core.OnUi(() => core.MainForm.InitializeButton.PerformClick());
            // The status label is polled because it changes after the click returns.
            Wait.Until(() => core.OnUi(() => core.MainForm.StatusLabel.Text) == "Initialized", "Initialized");
            Assert.True(core.Fsi.IsInitialized);
            Assert.Equal("Initialized", core.OnUi(() => core.MainForm.InitializedLabel.Text));

            core.OnUi(() => core.MainForm.DisconnectButton.PerformClick());
            Wait.Until(() => core.OnUi(() => core.MainForm.StatusLabel.Text) == "Standby", "Standby");
            Assert.False(core.Fsi.IsInitialized);
        }

        [Fact]
        public void Testing_and_debugging_toggles_show_and_hide_their_labels()
        {
            Core.WriteSettings();
            using var core = Core.Start("RuntimeMode=Normal");
            var form = core.MainForm;

            // Turning on internal testing shows both the testing and debugging labels.
            core.OnUi(() => form.InternalTestingMenuItem.PerformClick());
            Assert.True(core.OnUi(() => form.TestingModeLabel.Visible && form.DebuggingModeLabel.Visible));
            core.OnUi(() => form.MessageDebuggingMenuItem.PerformClick());
            core.OnUi(() => form.InternalTestingMenuItem.PerformClick());
            // With message debugging on, turning testing off hides only the testing label, and the
            // debugging label stays.
            Assert.True(core.OnUi(() => !form.TestingModeLabel.Visible && form.MessageDebuggingLabel.Visible && form.DebuggingModeLabel.Visible));
            core.OnUi(() => form.MessageDebuggingMenuItem.PerformClick());
            // With both toggles now off, the message-debugging and debugging labels are both
            // hidden.
            Assert.False(core.OnUi(() => form.MessageDebuggingLabel.Visible || form.DebuggingModeLabel.Visible));
        }

        [Fact]
        public void Log_lines_reach_the_log_view()
        {
            Core.WriteSettings();
            using var core = Core.Start("RuntimeMode=Normal");

            // The log list fills in the background, so the test polls it for the line.
            Wait.Until(() => core.OnUi(() => core.MainForm.LogListBox.Items.Cast<string>().Any(l => l.Contains("Loading sim settings"))), "the log line");
        }
    }
}
