/*
 * Runs the connection command-line tool as a separate mono process against a core started in this
 * test process. Each test checks the tool's output, exit code, log file and effect on the core.
 * Every test gets its own empty working folder, so the tool's ClientCliLog.txt lands there. Tests
 * that connect store a licence under ToolKey, and WithToolLicence deletes that row from
 * gameLicenses.db afterwards because the settings folder is shared with the other tests. The
 * tool's stdout is read to its end before waiting for exit, so a full output pipe cannot stall the
 * tool.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TortaNex.Config;
using Xunit;

namespace TortaNex.Tests
{
    public class CliTests
    {
        private const string ToolKey = "<APP_KEY>";
        /// <summary>
        /// The tool must already be built in Debug for net48 under the repository root; nothing
        /// here builds it.
        /// </summary>
        private static readonly string ToolExe = Path.Combine(Core.RepoRoot, "002_TortaNexConnectionCli", "bin", "Debug", "net48", "TortaNex.Connection.Cli.exe");

        private static Process StartTool(string folder, string arguments) =>
            Process.Start(new ProcessStartInfo("mono", $"\"{ToolExe}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = folder });

        private static string NewFolder()
        {
            // "N" formats the Guid as 32 hex digits without dashes, so each call gives a new
            // folder name.
            var folder = Path.Combine(Path.GetTempPath(), "tortanex-cli-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The test's own licence for the tool's key, taken out of the store again afterwards.
        /// </summary>
        private static void WithToolLicence(Core core, Action run)
        {
            core.Fsi.UpdateLicense(new License { DevKey = ToolKey });
            try
            {
                run();
            }
            finally
            {
                // The delete runs in finally, so the licence row is removed even when run throws
                // or one of its assertions fails. The key is bound as a parameter rather than
                // pasted into the SQL.
                using var db = new SQLiteConnection("Data Source=" + Path.Combine(Core.SimSettings, "gameLicenses.db"));
                db.Open();
                using var command = new SQLiteCommand("DELETE FROM Licenses WHERE DevKey = @key", db);
                command.Parameters.AddWithValue("@key", ToolKey);
                command.ExecuteNonQuery();
            }
        }

        private static Core StartCore(GameCheckPassed cloud)
        {
            // Clearing the device input first stops values left by an earlier test from being read
            // by this core.
            DeviceInput.Clear();
            Core.WriteSettings("dsp2");
            var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);
            return core;
        }

        [Fact]
        public void Auto_mode_runs_each_command_to_its_reply_and_answers_the_shot()
        {
            using var cloud = new GameCheckPassed();
            using var core = StartCore(cloud);
            WithToolLicence(core, () =>
            {
                // The shot is written before the tool starts, so it is already in the device input
                // whenever the tool's command list calls for one.
                DeviceInput.Shot(("vel_y", 250), ("vel_z", 1700), ("screen_x", 60), ("screen_y", 20));
                var folder = NewFolder();
                using var tool = StartTool(folder, "-auto c sa ts so rt lf pt np bt er d");
                var output = tool.StandardOutput.ReadToEnd();
                // Allows up to two minutes for the whole command list. The output has already been
                // read to its end, so this only waits for the process to exit.
                Assert.True(tool.WaitForExit(120000));

                Assert.Equal(0, tool.ExitCode);
                Assert.DoesNotContain("Timeout", output);
                Assert.Contains("Shot Update Message Handler", output);
                Assert.Contains("Booth Data Message Handler", output);
                Wait.Until(() => core.OnUi(() => core.MainForm.ShotLogListBox.Items.Cast<string>().Any(l => l.StartsWith("ShotComplete") && l.Contains("\"CarryDistance\":100.0"))), "the tool's shot complete on the shot log");
            });
        }

        [Fact]
        public void Auto_mode_refuses_an_argument_outside_its_list_before_anything_is_sent()
        {
            using var cloud = new GameCheckPassed();
            using var core = StartCore(cloud);
            // No licence is stored here. The argument check must reject "fire" before connecting,
            // so the core's client list stays at 0.
            using var tool = StartTool(NewFolder(), "-auto c sa fire");
            var output = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();

            Assert.Contains("Error: Invalid argument found \"fire\"", output);
            Assert.DoesNotContain("CoreClient.Connect() called", output);
            Assert.Equal(0, core.OnUi(() => core.MainForm.ClientListBox.Items.Count));
        }

        [Fact]
        public void Without_a_core_the_connection_failure_is_logged_and_ends_as_a_connection_timeout()
        {
            // No core is running, so the connect fails. The tool must end with code 1 and a
            // timeout message, and there must be no unhandled exception in either stdout or
            // stderr.
            using var tool = StartTool(NewFolder(), "-auto c d");
            var output = tool.StandardOutput.ReadToEnd();
            Assert.True(tool.WaitForExit(120000));

            Assert.Equal(1, tool.ExitCode);
            Assert.Contains("Connection failed", output);
            Assert.Contains("Timeout waiting for Connection message response", output);
            Assert.DoesNotContain("Unhandled Exception", output + tool.StandardError.ReadToEnd());
        }

        [Fact]
        public void Interactive_mode_runs_typed_commands_until_exit_and_logs_to_its_file()
        {
            using var cloud = new GameCheckPassed();
            using var core = StartCore(cloud);
            WithToolLicence(core, () =>
            {
                var folder = NewFolder();
                var log = Path.Combine(folder, "ClientCliLog.txt");
                // Empty arguments start the interactive prompt. The log file appears only once the
                // tool writes to it, so the first wait checks that it exists before reading it.
                using var tool = StartTool(folder, "");
                tool.StandardInput.WriteLine("c");
                Wait.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("Command = initialize"), "the connection in the log");
                tool.StandardInput.WriteLine("bt");
                Wait.Until(() => File.ReadAllText(log).Contains("Booth Data Message Handler"), "the booth data in the log");
                // exit must end the prompt within 20 seconds, with code 0 and "Exiting..." in the
                // log.
                tool.StandardInput.WriteLine("exit");
                Assert.True(tool.WaitForExit(20000));
                Assert.Equal(0, tool.ExitCode);
                Assert.Contains("Exiting...", File.ReadAllText(log));
            });
        }
    }
}
