/*
 * Checks the core's dealings with the cloud, using CloudStandIn as the cloud it talks to. The
 * tests cover a refused installation check, shot logging under the id the cloud returns, session
 * logging, and the simulation mode that replays cloud shots. Each test writes default settings,
 * starts a core with the cloud's config argument, and reads the cloud's stored records through Get
 * to see what the core sent. Core methods such as ShotCompleteMessageReceived and
 * AuthenticationStatusResponse are called directly wherever only the cloud side is under test.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using Xunit;

namespace TortaNex.Tests
{
    public class CloudTests
    {
        [Fact]
        public void The_installation_check_is_refused_and_the_socket_server_stays_down()
        {
            Core.WriteSettings();
            using var cloud = new CloudStandIn();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);

            // ValidateConnection is not called here, so the check ends in the refusal logged with
            // code 5.330. The socket server must then be down, and a connect to 12212 must fail.
            Wait.Until(() => core.OnUi(() => core.MainForm.LogListBox.Items.Cast<string>().Any(l => l.Contains("Code: 5.330"))), "the refusal");
            Assert.False(core.Services.GetRequiredService<ISocketServer>().ServerIsRunning);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 12212));
        }

        [Fact]
        public void A_logged_shot_gets_its_cloud_id_back_and_the_completed_shot_is_logged_under_it()
        {
            Core.WriteSettings();
            using var cloud = new CloudStandIn();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);

            core.Fsi.ShotCompleteMessageReceived(this, new ShotCompleteReceivedEventArgs(new ShotCompleteMessage { CarryDistance = 150 }, 0));
            // The first completion creates the cloud record. The pause leaves time for its id to
            // come back before the second completion, which must update that same record (DbID 1,
            // CarryDistance now 160) rather than add another.
            Wait.Until(() => cloud.Get("api/shots").Count == 1, "the shot in the cloud");
            Thread.Sleep(300);
            core.Fsi.ShotCompleteMessageReceived(this, new ShotCompleteReceivedEventArgs(new ShotCompleteMessage { CarryDistance = 160 }, 0));

            Wait.Until(() => (float)cloud.Get("api/shots")[0]["CompletedMessage"]["CarryDistance"] == 160, "the second completion");
            var shots = cloud.Get("api/shots");
            Assert.Single(shots);
            Assert.Equal(1, (int)shots[0]["DbID"]);
        }

        [Fact]
        public void A_game_session_is_logged_at_its_start_and_end()
        {
            Core.WriteSettings();
            using var cloud = new CloudStandIn();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);
            // A new key is licensed so the game client below is accepted.
            var key = GameClient.NewKey();
            core.Fsi.UpdateLicense(new Config.License { DevKey = key });

            using (var client = new GameClient(key))
            {
                client.WaitFor("authresponse");
                // Behind the cloud's game check: what the cloud client does when it passes.
                core.Services.GetRequiredService<ISocketServer>().AuthenticationStatusResponse(1, true, 7, 1, 1, false);
                // This call stands for the passed game check, and the session start must be logged
                // with the 7 it passed as GameID.
                Wait.Until(() => cloud.Get("api/sessions").Count == 1, "the session start");
                Assert.Equal(7, (int)cloud.Get("api/sessions")[0]["GameID"]);
            }

            // Disposing the client ends the session. The same record must gain a TimeEnd above
            // zero, with no second session added.
            Wait.Until(() => (long)cloud.Get("api/sessions")[0]["TimeEnd"] > 0, "the session end");
            Assert.Single(cloud.Get("api/sessions"));
        }

        [Fact]
        public void Simulation_mode_replays_shots_from_the_cloud_or_generates_one_when_it_has_none()
        {
            Core.WriteSettings();
            var ion = Path.Combine(Path.GetDirectoryName(Core.SimSettings), "Ion");
            Directory.CreateDirectory(Path.Combine(ion, "Simulation_Spinnaker"));
            Directory.CreateDirectory(Path.Combine(ion, "Simulation_uEye"));
            try
            {
                using var cloud = new CloudStandIn();
                using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
                core.Fsi.ValidateConnection(true);
                // Simulation mode is chosen the way a user would: ticking the box, then clicking
                // Initialize, both on the UI thread.
                core.OnUi(() => core.MainForm.SimulationTestModeCheckBox.Checked = true);
                core.OnUi(() => core.MainForm.InitializeButton.PerformClick());
                Assert.True(core.Fsi.IsInSimulationMode);
                // The cloud holds no shots yet, so the pull comes back empty and the queue yields
                // a generated shot, whose speed must lie between 70 and 115.
                Wait.Until(() => !core.Fsi.PullingShotDataFromCloud, "the empty pull");

                var generated = core.Fsi.PullNextMessageInShotQueue();
                Assert.InRange(generated.BallSpeed, 70f, 115f);

                // After a shot is posted, the wait lets any pull still running after the fallback
                // finish before a new pull is requested. The next queued message must then be the
                // posted shot, with its speed and launch angle unchanged.
                cloud.Post("api/shots", new CloudShotMessage { ShotMessage = new ShotMessage { BallSpeed = 101.5f, LaunchAngle = 12, BallDirection = 2 } });
                Wait.Until(() => !core.Fsi.PullingShotDataFromCloud, "the pull after the fallback");
                core.Fsi.PullRandomShotFromCloud();
                Wait.Until(() => !core.Fsi.PullingShotDataFromCloud, "the pull with a stored shot");

                var replayed = core.Fsi.PullNextMessageInShotQueue();
                Assert.Equal(101.5f, replayed.BallSpeed);
                Assert.Equal(12f, replayed.LaunchAngle);
            }
            finally
            {
                Directory.Delete(ion, true);
            }
        }
    }
}
