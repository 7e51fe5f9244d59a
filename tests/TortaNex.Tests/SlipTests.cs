/*
 * Regression tests that drive the application through the Core, DeviceInput, GameClient and Wait
 * helpers. They cover a settings round trip under two cultures, the distance limit for short
 * putting, and shot velocity maths in two classes. They also cover the ion2 putting camera state,
 * a golf game that follows a hockey game, an exact-minimum library version check, and
 * launch-monitor messages relayed to a game. Each test sets up its own settings or device state
 * first, because state left in files and static helpers carries over to the next test.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.CSharp;
using Microsoft.Extensions.Logging.Abstractions;
using TortaNex.AutoShooter;
using TortaNex.Config;
using TortaNex.Server;
using Xunit;

namespace TortaNex.Tests
{
    public class SlipTests
    {
        /// <summary>
        /// Builds a separate settings instance each time, so the test can save from one instance
        /// and read into another. That checks the file round trip rather than state shared in one
        /// object.
        /// </summary>
        private static TortaNexSettings NewSettings() =>
            new TortaNexSettings(NullLogger<TortaNexSettings>.Instance, new TrackingConfiguration(NullLogger<TrackingConfiguration>.Instance), new FileHelper(NullLogger<FileHelper>.Instance));

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void A_saved_fov_offset_is_read_back_at_the_next_start(string culture)
        {
            // The thread culture is saved here so the finally block can restore it. Otherwise
            // later tests on this thread would run under de-DE.
            var machineCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                Core.WriteSettings();
                var saved = NewSettings();
                saved.FovOffsetOverrideValue = 7.5f;
                saved.SaveToJson();

                var read = NewSettings();
                Assert.True(read.PopulateFromJson());
                Assert.Equal(7.5f, read.FovOffsetOverrideValue);
                // Reading the settings also sets the offset that MathHelper uses, which is why the
                // finally block resets it to 0.
                Assert.Equal(7.5f, MathHelper.GetFudgeOffsetPercentage());

                // A game's ini keeps its ball size with a dot decimal.
                var ini = Path.GetTempFileName();
                File.WriteAllText(ini, "[game]\nball size=2.5\n");
                // Under de-DE the decimal separator is a comma, so this checks that the dot in 2.5
                // is still read as a decimal point.
                Assert.Equal(2.5f, FileHelper.GetBallSizeFromGameIni(ini));
                File.Delete(ini);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = machineCulture;
                MathHelper.SetFudgeOffset(0);
                // Deleting the saved JSON keeps the 7.5 override out of later tests.
                File.Delete(FileHelper.JsonConfigPath);
            }
        }

        [Fact]
        public void Short_putting_from_the_json_settings_switches_on_within_the_putting_distance()
        {
            // The callback edits the settings before they are written. PuttingAmount 12 comes back
            // as IonPuttingAutoDistance.
            Core.WriteSettings(change: s =>
            {
                s["PuttingState"] = "short";
                s["PuttingAmount"] = 12.0;
            });
            using var core = Core.Start("RuntimeMode=Normal");
            core.Fsi.ValidateConnection(true);

            Assert.Equal(12.0, core.Fsi.TortaNexSettings.IonPuttingAutoDistance);
            // 8 is inside the 12 putting distance, so putting mode turns on. 20 is beyond it, so
            // the call returns false.
            Assert.True(core.Fsi.SetIonPuttingMode(true, 8f));
            Assert.False(core.Fsi.SetIonPuttingMode(true, 20f));
        }

        [Fact]
        public void A_generated_shot_rises_with_the_full_speed_times_the_sine_of_its_launch_angle()
        {
            // Gravity slows the rise on the way to the screen.
            var launchUp = 100 * 17.6 * Math.Sin(20 * Math.PI / 180);
            // launchUp is 100 × 17.6 × sin 20°, about 601.96 in/s, since 17.6 in/s equals 1 mph.
            // 120 / velZ is the flight time over the 120-inch distance. Undoing gravity's change
            // over that time should give back the launch rise to two decimals.
            MathHelper.CalculateScreenPositionAndVelocityForShot(100, 0, 20, 120, 120, out _, out _, out _, out var velY, out var velZ);
            Assert.Equal(launchUp, velY - 120 / velZ * MathHelper.GravityInInchesPerSecond, 2);

            ClubData.CalculateScreenPositionAndVelocityForShot(100, 0, 20, 120, 120, out _, out _, out _, out velY, out velZ);
            // ClubData's result is checked against the same rise by adding 386.09 in/s² times the
            // flight time. It is held to one decimal place rather than two.
            Assert.Equal(launchUp, velY + 120 / velZ * 386.09, 1);
        }

        [Fact]
        public void Putting_off_leaves_the_ion2_putting_camera_off()
        {
            // Removing the state file first means the hand and putting states read below come only
            // from this test.
            File.Delete(DeviceInput.Path + ".state");
            var (core, client, cloud) = TrackingTests.StartWithClient("dsp2", "ion2");
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                client.Command("setputtingmode", "false-10-false");
                client.Command("playerhanded", "left");
                // Waiting for the later hand command gives the putting command sent before it time
                // to be applied before its state is read.
                Wait.Until(() => DeviceInput.State("hand") == "left", "the hand");
                Assert.Equal("off", DeviceInput.State("putting"));
            }
        }

        [Fact]
        public void A_golf_game_after_a_hockey_game_gets_calculated_shots_and_enabled_buttons()
        {
            DeviceInput.Clear();
            Core.WriteSettings("dsp2");
            using var cloud = new GameCheckPassed();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);
            var key = GameClient.NewKey();
            core.Fsi.UpdateLicense(new License { DevKey = key });
            using (var hockey = new GameClient(key, "Hockey"))
            {
                TrackingTests.WaitForInitialize(hockey);
            }
            // The golf client connects only after the hockey game has fully uninitialised the
            // system.
            Wait.Until(() => !core.Fsi.IsInitialized, "the hockey game gone");

            using var golf = new GameClient(key);
            Assert.Equal("good", (string)TrackingTests.WaitForInitialize(golf)["Message"]);
            // The buttons are checked once the status label reads Initialized, so the form has
            // finished updating.
            Wait.Until(() => core.OnUi(() => core.MainForm.StatusLabel.Text) == "Initialized", "Initialized");
            Assert.True(core.OnUi(() => core.MainForm.InitializeButton.Enabled && core.MainForm.DisconnectButton.Enabled));

            golf.Command("trackingstart");
            Wait.Until(() => DeviceInput.State("dsp_armed") == "1", "the device armed");
            DeviceInput.Shot(("vel_y", 250), ("vel_z", 1700), ("screen_x", 60), ("screen_y", 20));
            var shot = golf.WaitFor("shotData");
            Assert.Equal(1, (int)shot["ShotID"]);
            // BackSpin is not among the fed device values, so 3000 comes from the shot
            // calculation.
            Assert.Equal(3000, (double)shot["BackSpin"]);
        }

        [Fact]
        public void An_ion3_library_at_exactly_the_minimum_version_is_accepted()
        {
            // This builds a folder path from the filesystem root, and "Ion2.5" matches the device
            // name "ion2.5" checked below.
            var folder = Path.Combine(Path.DirectorySeparatorChar.ToString(), "TORBENIA", "Ion2.5", "Lib");
            Directory.CreateDirectory(folder);
            var library = Path.Combine(folder, "TorbeniaIonCamController.dll");
            try
            {
                var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = library },
                    "[assembly: System.Reflection.AssemblyFileVersion(\"0.1.0.367\")] public class TorbeniaIonCamController { }");
                Assert.False(compiled.Errors.HasErrors);

                Assert.True(new FileHelper(NullLogger<FileHelper>.Instance).ValidateIon3MinimumVersion("ion2.5"));
            }
            finally
            {
                // Deletes the Ion2.5 folder and everything under it; the TORBENIA folder stays.
                Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }

        [Fact]
        public void An_assigned_launch_monitor_initialises_and_its_shots_and_ball_status_reach_the_game()
        {
            DeviceInput.Clear();
            Core.WriteSettings("launchmonitor");
            using var cloud = new GameCheckPassed();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);

            // Behind the hidden launch-monitor key: the test assigns the launch monitor's connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the listener pick a free port. This TcpClient is the launch monitor's
            // end, and the accepted socket becomes client 99 on the core side.
            using var launchMonitor = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using var coreSide = listener.AcceptTcpClient();
            listener.Stop();
            core.Fsi.AssignLaunchMonitorClient(new Client(coreSide, 99, ClientType.LaunchMonitor) { Stream = coreSide.GetStream() });

            var key = GameClient.NewKey();
            core.Fsi.UpdateLicense(new License { DevKey = key });
            using var game = new GameClient(key);
            Assert.Equal("good", (string)TrackingTests.WaitForInitialize(game)["Message"]);

            // Messages are funnelled straight into the core rather than written to the socket.
            core.Fsi.FunnelLaunchMonitorMessage("{\"Type\":\"ballready\",\"ReadyState\":true}");
            // ReadyState true arrives at the game as CameraBallDetectionStatus 1.
            Assert.Equal(1, (int)game.WaitFor("cameraDetectionStatus")["CameraBallDetectionStatus"]);
            core.Fsi.FunnelLaunchMonitorMessage("{\"Type\":\"lmshotdata\",\"BallSpeed\":150.5,\"LaunchAngle\":12.5,\"SpinRate\":2800,\"SpinAxis\":-3,\"ClubSpeed\":105}");
            var shot = game.WaitFor("shotData");
            Assert.Equal(150.5, (double)shot["BallSpeed"]);
            Assert.Equal(12.5, (double)shot["LaunchAngle"]);
            Assert.Equal(2800, (double)shot["SpinRate"]);
            // The same ball speed also reaches the game in a shotUpdateData message.
            Assert.Equal(150.5, (double)game.WaitFor("shotUpdateData")["BallSpeed"]);
        }
    }
}
