/*
 * Tests the core against a separate game process started from stubs/E6Connect, judging what the
 * core sent it by the lines that process prints to its standard output. The nested Game helper
 * starts the process with the argument 2483, gathers its output on a background thread, and lets a
 * test wait for a line containing given text. The first test starts the core in Normal mode, with
 * the cloud's game check answered by GameCheckPassed. The second starts the core through
 * TrackingTests.StartWithClient and feeds a shot through DeviceInput. It follows that shot to the
 * game, back onto the shot log, and on to a disconnect when the game exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TortaNex.Tests
{
    public class E6ConnectTests
    {
        /// <summary>
        /// The game stand-in (stubs/E6Connect), a process named E6Connect, and what it printed.
        /// </summary>
        private sealed class Game : IDisposable
        {
            /// <summary>
            /// The game process, whose output the reader thread consumes line by line.
            /// </summary>
            private readonly Process _process;
            /// <summary>
            /// Every line the game has printed so far, in order. It is shared between the reader
            /// thread and WaitFor, so it is touched only under its own lock.
            /// </summary>
            private readonly List<string> _lines = new List<string>();

            public Game()
            {
                // Standard output is redirected so the reader thread below can read it, and
                // UseShellExecute must be false for that redirection to work.
                _process = Process.Start(new ProcessStartInfo(Path.Combine(Core.RepoRoot, "stubs", "E6Connect", "bin", "E6Connect"), "2483") { UseShellExecute = false, RedirectStandardOutput = true });
                // The thread is a background thread, so it never keeps the test run alive. It ends
                // when ReadLine returns null at the end of the process's output.
                new Thread(() =>
                {
                    string line;
                    while ((line = _process.StandardOutput.ReadLine()) != null)
                    {
                        lock (_lines)
                        {
                            _lines.Add(line);
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Polls every 25 ms through Wait.Until and returns the first line ever printed that
            /// contains text, not only lines newer than the last call. Waiting twice for the same
            /// text gives the same earlier line. A TimeoutException is thrown after timeoutMs.
            /// </summary>
            public string WaitFor(string text, int timeoutMs = 15000)
            {
                string found = null;
                Wait.Until(() =>
                {
                    lock (_lines)
                    {
                        found = _lines.FirstOrDefault(l => l.Contains(text));
                    }
                    return found != null;
                }, "the game to print " + text, timeoutMs);
                return found;
            }

            public void Exit()
            {
                // The HasExited check lets Exit run twice, as it does when a test calls it and
                // Dispose then follows.
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit();
                }
            }

            public void Dispose() => Exit();
        }

        [Fact]
        public void The_running_game_is_found_and_connected_and_gets_the_booth_data_and_putting_setting()
        {
            // Started before the core, so the game is already running when Core.Start returns.
            using var game = new Game();
            Core.WriteSettings();
            using var cloud = new GameCheckPassed();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);

            game.WaitFor("core connected");
            // The booth data line must carry SimID 1.
            Assert.Contains("\"SimID\":1", game.WaitFor("\"Type\":\"boothData\""));
            game.WaitFor("\"IonPuttingEnabled\":false");
            core.Fsi.SetIonPuttingMode(true, 5, true);
            game.WaitFor("\"IonPuttingEnabled\":true");
            // Puts MathHelper's static fudge offset back to 0 before the next test.
            MathHelper.SetFudgeOffset(0);
        }

        [Fact]
        public void A_shot_reaches_the_game_whose_shot_complete_comes_back_and_its_exit_disconnects_the_system()
        {
            // Created outside the using block so it can run before StartWithClient. The using
            // block below still disposes it.
            var game = new Game();
            var (core, client, cloud) = TrackingTests.StartWithClient("dsp2");
            using (game)
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                game.WaitFor("core connected");
                MathHelper.SetFudgeOffset(0);
                client.Command("trackingstart");
                Wait.Until(() => DeviceInput.State("dsp_armed") == "1", "the device armed");

                // Shot writes these values and then a higher shot number, which the device takes
                // as a new shot.
                DeviceInput.Shot(("vel_x", 0), ("vel_y", 300), ("vel_z", 1700), ("screen_x", 60), ("screen_y", 20));
                client.WaitFor("shotData");
                var ballData = game.WaitFor("\"Type\":\"SetBallData\"");
                // The game's printed BallSpeed is parsed with the invariant culture and must match
                // MathHelper.GetBallSpeed(0, 300, 1700) to 2 decimal places.
                Assert.Equal(MathHelper.GetBallSpeed(0, 300, 1700), double.Parse(Regex.Match(ballData, "\"BallSpeed\":([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture), 2);
                // The carry is kept as the game printed it, because the shot log entry is matched
                // against that exact text.
                var carry = Regex.Match(game.WaitFor("sent: "), "\"CarryDistance\":([0-9.]+)").Groups[1].Value;
                // The shot log's items are read on the UI thread through OnUi.
                Wait.Until(() => core.OnUi(() => core.MainForm.ShotLogListBox.Items.Cast<string>().Any(l => l.StartsWith("ShotComplete") && l.Contains("\"CarryDistance\":" + carry))), "the game's shot complete on the shot log");

                // Killing the game process must lead the core to drop its system and show Standby.
                game.Exit();
                Wait.Until(() => !core.Fsi.IsInitialized, "the system disconnected");
                Assert.Equal("Standby", core.OnUi(() => core.MainForm.StatusLabel.Text));
            }
        }
    }
}
