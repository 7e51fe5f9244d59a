/*
 * Drives the core end to end with each camera variant and checks two directions: camera readings
 * reach a connected game client, and client commands reach the camera. Each test starts a core, a
 * game client and a cloud through TrackingTests.StartWithClient, and the nested usings dispose the
 * client first, then the core, then the cloud. Device readings are written through DeviceInput,
 * and each step waits on a condition with Wait.Until or client.WaitFor rather than sleeping a
 * fixed time. What the camera was told is read back from the state file its controller rewrites
 * after every setting.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using TortaNex.Messaging.Models;
using Xunit;

namespace TortaNex.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Picks the state file for the camera under test. TorbeniaIonCamController writes ion3
        /// settings to the input path plus ".ion3.state", and ion2 settings are read from the input
        /// path plus ".state". For example, CameraState("ion3", "led") reads the led line of the
        /// .ion3.state file.
        /// </summary>
        private static string CameraState(string ionDevice, string key) =>
            DeviceInput.State(key, ionDevice == "ion3" ? DeviceInput.Path + ".ion3.state" : DeviceInput.Path + ".state");

        [Theory]
        [InlineData("ion2")]
        [InlineData("ion3")]
        public void Ball_status_from_the_camera_reaches_the_client(string ionDevice)
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("dsp2", ionDevice);
            using (cloud)
            using (core)
            using (client)
            {
                Assert.Equal("good", (string)TrackingTests.WaitForInitialize(client)["Message"]);
                // The offset is written before any ball status, so the first status of 1 already
                // carries it. The client is expected to get 12 times the camera's figure: 0.5
                // gives the 6.0 checked below to three decimals.
                DeviceInput.Set("target_offset", 0.5);
                // Each value differs from the one before it, so each change must produce its own
                // cameraDetectionStatus message.
                foreach (var ball in new[] { 1, 2, 0 })
                {
                    DeviceInput.Set("ball", ball);
                    // The wait matches on both the type and the status value, so a status message
                    // left over from an earlier ball value cannot satisfy it.
                    var status = client.WaitFor(m => (string)m["Type"] == "cameraDetectionStatus" && (int)m["CameraBallDetectionStatus"] == ball, $"ball status {ball}");
                    if (ball == 1)
                    {
                        Assert.Equal(6.0, (double)status["TargetLineOffset"], 3);
                    }
                }
            }
        }

        [Theory]
        [InlineData("dsp2", "ion2")]
        [InlineData("dsp2", "ion3")]
        [InlineData("linescan", "ion2")]
        public void A_shot_from_the_tracks_triggers_the_camera_and_its_spin_and_club_reach_the_client(string trackingDevice, string ionDevice)
        {
            var (core, client, cloud) = TrackingTests.StartWithClient(trackingDevice, ionDevice);
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                // The camera must report the ball as found before trackingstart. The shot is
                // written only once the tracking device has set its armed flag in the shared state
                // file, so the tracks are waiting when the shot's values appear.
                DeviceInput.Set("ball", 1);
                client.WaitFor(m => (string)m["Type"] == "cameraDetectionStatus" && (int)m["CameraBallDetectionStatus"] == 1, "the ball on the tee");
                client.Command("trackingstart");
                Wait.Until(() => DeviceInput.State(trackingDevice == "dsp2" ? "dsp_armed" : "linescan_armed") == "1", "the tracks armed");

                // One write carries the whole shot. cam_backspin, cam_sidespin, club_speed,
                // face_angle, path_angle and club_type are the keys TorbeniaIonCamController reads
                // in ShotDetected; the vel_ and screen_ keys are not among them.
                DeviceInput.Shot(("vel_x", 20), ("vel_y", 300), ("vel_z", 1800), ("screen_x", 61), ("screen_y", 25), ("tracking_width", 120),
                    ("cam_backspin", 4321), ("cam_sidespin", -250), ("club_speed", 101), ("face_angle", 1.5), ("path_angle", -2), ("club_type", 12));
                // Ball speed arrives first, in shotData. It is compared to two decimals with
                // MathHelper's own result for the same three velocities, so the test does not pin
                // down the formula.
                Assert.Equal(MathHelper.GetBallSpeed(20, 300, 1800), (double)client.WaitFor("shotData")["BallSpeed"], 2);
                // Spin and club figures come in a separate, later shotUpdateData, and each must
                // arrive unchanged; for example, face_angle 1.5 must come back as ClubAngleFace
                // 1.5.
                var update = client.WaitFor("shotUpdateData");
                Assert.Equal(4321, (double)update["BackSpin"]);
                Assert.Equal(-250, (double)update["SideSpin"]);
                Assert.Equal(101, (double)update["ClubHeadSpeed"]);
                Assert.Equal(1.5, (double)update["ClubAngleFace"]);
                Assert.Equal(-2, (double)update["ClubAnglePath"]);
            }
        }

        [Theory]
        [InlineData("ion2")]
        [InlineData("ion3")]
        public void Handedness_and_putting_reach_the_camera(string ionDevice)
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("dsp2", ionDevice);
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                client.Command("playerhanded", "left");
                Wait.Until(() => CameraState(ionDevice, "hand") == "left", "left hand");
                client.Command("setputtingmode", "true-10-true");
                // The ion3 controller's SetPutting writes on or off. The ion2 camera is expected
                // to record the current hand instead, which is left at this point. Turning putting
                // off must give off for both.
                Wait.Until(() => CameraState(ionDevice, "putting") == (ionDevice == "ion3" ? "on" : "left"), "putting on");
                // Changing the hand while putting is on must still reach the camera.
                client.Command("playerhanded", "right");
                Wait.Until(() => CameraState(ionDevice, "hand") == "right", "right hand");
                client.Command("setputtingmode", "false-10-false");
                Wait.Until(() => CameraState(ionDevice, "putting") == "off", "putting off");
            }
        }

        [Fact]
        public void An_ion3_shot_complete_saves_the_swing_video_which_the_client_downloads_or_gives_an_estimate_back()
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("dsp2", "ion3", cloud: new GameCheckPassed(useIonVideoPlayback: true));
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                DeviceInput.Set("ball", 1);
                client.Command("trackingstart");
                Wait.Until(() => DeviceInput.State("dsp_armed") == "1", "the tracks armed");
                // cam_backspin 3900 becomes the last result's BackSpinRPM.
                // SaveCameraFrameBufferToDisk writes that value into the video text, which the
                // download below checks.
                DeviceInput.Shot(("vel_y", 300), ("vel_z", 1800), ("screen_x", 61), ("screen_y", 25), ("cam_backspin", 3900), ("club_speed", 99));
                client.WaitFor("shotUpdateData");
                // Clearing here stops messages left over from the shot itself from answering the
                // waits for the file transfer.
                client.Clear();

                client.Send(new ShotCompleteMessage { CarryDistance = 180, TotalDistance = 195, BallLocation = Tracking.BallLocation.Fairway });
                // The file announcement and the ion3lasteif command must name the same file:
                // FilePath joined with FileName must equal the path the command carries.
                var announced = client.WaitFor("FileTransferMessage");
                var eif = client.WaitFor(m => (string)m["Command"] == "ion3lasteif", "ion3lasteif");
                Assert.Equal(Path.Combine((string)announced["FilePath"], (string)announced["FileName"]), (string)eif["Message"]);

                // The download uses the second fixed port, 12213. ReadToEnd returns only when the
                // core closes the connection after sending the file, and the text received must
                // match the file on disk exactly.
                using var download = new TcpClient("127.0.0.1", 12213);
                var video = new StreamReader(download.GetStream()).ReadToEnd();
                Assert.Equal(File.ReadAllText((string)eif["Message"]), video);
                Assert.Contains("backspin 3900", video);

                // The next result has no backspin: an estimate goes out instead, and the shot
                // complete gives it back to the camera.
                client.Clear();
                client.Command("trackingstart");
                // StartLookingForBall writes looking=true. Waiting for it means the second shot is
                // written only after the core has set the camera looking again.
                Wait.Until(() => CameraState("ion3", "looking") == "true", "the camera looking again");
                // With cam_backspin 0 the camera's result carries no spin, yet the client must
                // still receive a non-zero BackSpin, which is the estimate.
                DeviceInput.Shot(("vel_y", 300), ("vel_z", 1800), ("screen_x", 61), ("screen_y", 25), ("cam_backspin", 0), ("club_speed", 99));
                Assert.NotEqual(0, (double)client.WaitFor("shotUpdateData")["BackSpin"]);
                client.Send(new ShotCompleteMessage { CarryDistance = 180, TotalDistance = 195, BallLocation = Tracking.BallLocation.Fairway });
                // shots_completed counts ShotComplete calls from zero, so "2" means both
                // completions reached the camera. game_backspin is the value
                // SendSpinValuesFromGame wrote last; being above zero shows the estimate went back
                // rather than the camera's 0.
                Wait.Until(() => CameraState("ion3", "shots_completed") == "2", "the second shot complete on the camera");
                Assert.True(double.Parse(CameraState("ion3", "game_backspin"), System.Globalization.CultureInfo.InvariantCulture) > 0);
            }
        }

        [Fact]
        public void Ion3_light_and_fov_offset_commands_reach_the_camera_and_the_calculations()
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("dsp2", "ion3");
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                client.Command("ion3light", "on");
                // SetLED toggles rather than sets. With no led entry in this controller yet, the
                // first call writes on; a second ion3light would write off.
                Wait.Until(() => CameraState("ion3", "led") == "on", "the light on");
                client.Command("fovoffset", "5");
                // An offset of 5 is kept as a percentage and applied as the factor 1 + 5/100 =
                // 1.05. MathHelper's setting is static and the tests run one after another in one
                // process, so it is set back to 0 for the tests that follow.
                Wait.Until(() => MathHelper.GetFudgeOffsetPercentage() == 5, "the fov offset");
                Assert.Equal(1.05f, MathHelper.GetFudgeOffset(), 3);
                MathHelper.SetFudgeOffset(0);
            }
        }

        [Fact]
        public void Simulation_test_mode_replays_cloud_shots_through_the_dsp2_handler()
        {
            // The Ion folder with its Simulation_Spinnaker and Simulation_uEye subfolders is
            // created beside the settings folder. The finally deletes the whole Ion tree even when
            // an assertion fails.
            var ion = Path.Combine(Path.GetDirectoryName(Core.SimSettings), "Ion");
            Directory.CreateDirectory(Path.Combine(ion, "Simulation_Spinnaker"));
            Directory.CreateDirectory(Path.Combine(ion, "Simulation_uEye"));
            try
            {
                using var standIn = new CloudStandIn();
                // Both shots are stored in the cloud before the core starts, so the core's first
                // pull can already find them.
                standIn.Post("api/shots", new CloudShotMessage { ShotMessage = new ShotMessage { BallSpeed = 111, LaunchAngle = 11, BallDirection = 1 } });
                standIn.Post("api/shots", new CloudShotMessage { ShotMessage = new ShotMessage { BallSpeed = 122, LaunchAngle = 13, BallDirection = -1 } });
                // The callback ticks SimulationTestModeCheckBox through OnUi, so the form's
                // control is changed on its UI thread.
                var (core, client, cloud) = TrackingTests.StartWithClient("dsp2", "test", c => c.OnUi(() => c.MainForm.SimulationTestModeCheckBox.Checked = true), new GameCheckPassed(standIn));
                using (cloud)
                using (core)
                using (client)
                {
                    TrackingTests.WaitForInitialize(client);
                    Assert.True(core.Fsi.IsInSimulationMode);
                    // Shots are requested only after the cloud pull has finished, so the queue
                    // already holds both posted shots.
                    Wait.Until(() => !core.Fsi.PullingShotDataFromCloud, "the shots from the cloud");

                    var speeds = new float[2];
                    for (var i = 0; i < 2; i++)
                    {
                        client.Clear();
                        client.Command("trackingstart");
                        speeds[i] = (float)client.WaitFor("shotData")["BallSpeed"];
                    }
                    // Sorting makes the check independent of replay order: 122 then 111 passes,
                    // but a repeat such as 111, 111 fails.
                    Assert.Equal(new[] { 111f, 122f }, speeds.OrderBy(s => s));
                }
            }
            finally
            {
                Directory.Delete(ion, true);
            }
        }
    }
}
