/*
 * Shared start-up helpers plus tracking tests. StartWithClient writes settings, starts the core,
 * registers a fresh licence key and connects a game client with it. WaitForInitialize waits for
 * that client's initialise response. The theory initialises and disconnects each tracking family,
 * and the last test follows a dsp2 shot from the device to the client and the form.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TortaNex.Config;
using Xunit;

namespace TortaNex.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Runs the steps in order: clear device input, write settings, start the core, validate
        /// the connection, run beforeClient, and register a new key as the licence. Only then does
        /// it connect a client with that key. beforeClient therefore sees the form before any
        /// client exists. The caller disposes all three returned objects.
        /// </summary>
        internal static (Core Core, GameClient Client, GameCheckPassed Cloud) StartWithClient(string trackingDevice, string ionDevice = "test", Action<Core> beforeClient = null, GameCheckPassed cloud = null)
        {
            DeviceInput.Clear();
            Core.WriteSettings(trackingDevice, ionDevice);
            cloud ??= new GameCheckPassed();
            var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);
            beforeClient?.Invoke(core);
            var key = GameClient.NewKey();
            core.Fsi.UpdateLicense(new License { DevKey = key });
            return (core, new GameClient(key), cloud);
        }

        /// <summary>
        /// Matches the initialise response whatever its Message is, so callers check for "good"
        /// themselves.
        /// </summary>
        internal static JObject WaitForInitialize(GameClient client) =>
            client.WaitFor(m => (string)m["Type"] == "response" && (string)m["Command"] == "initialize", "initialize");

        [Theory]
        [InlineData("dsp2", false, "dsp_armed")]
        [InlineData("dsp2", true, "dsp_armed")]
        [InlineData("linescan", false, "linescan_armed")]
        [InlineData("test", false, null)]
        public void Each_track_family_initialises_and_disconnects(string trackingDevice, bool valnoLorDirect, string armedState)
        {
            // The checkbox is set in beforeClient so it is already in place when the client
            // triggers initialise.
            var (core, client, cloud) = StartWithClient(trackingDevice, beforeClient: c => c.OnUi(() => c.MainForm.ValnoLorDirectCheckBox.Checked = valnoLorDirect));
            using (cloud)
            using (core)
            using (client)
            {
                Assert.Equal("good", (string)WaitForInitialize(client)["Message"]);
                Assert.True(core.Fsi.IsInitialized);
                // The test device has no armed state, so a null armedState skips arming and the
                // disarm check.
                if (armedState != null)
                {
                    client.Command("trackingstart");
                    Wait.Until(() => DeviceInput.State(armedState) == "1", "the device armed");
                }

                // Closing the client is what triggers the disconnect. After it, the armed state
                // must be back at "0".
                client.Dispose();
                Wait.Until(() => !core.Fsi.IsInitialized, "the disconnect");
                if (armedState != null)
                {
                    Assert.Equal("0", DeviceInput.State(armedState));
                }
            }
        }

        [Fact]
        public void A_dsp2_shot_reaches_the_client_as_computed_from_the_device_and_trackingend_disarms()
        {
            var (core, client, cloud) = StartWithClient("dsp2");
            using (cloud)
            using (core)
            using (client)
            {
                WaitForInitialize(client);
                client.Command("trackingstart");
                Wait.Until(() => DeviceInput.State("dsp_armed") == "1", "the device armed");

                DeviceInput.Shot(("vel_x", 30), ("vel_y", 250), ("vel_z", 1700), ("screen_x", 62), ("screen_y", 20));
                var shot = client.WaitFor("shotData");
                // The expected values are computed by MathHelper from the same device inputs and
                // compared to three decimals.
                Assert.Equal(MathHelper.GetBallSpeed(30, 250, 1700), (double)shot["BallSpeed"], 3);
                Assert.Equal(MathHelper.GetLaunchAngle(30, 250, 1700, 20), (double)shot["LaunchAngle"], 3);
                Assert.Equal(MathHelper.GetBallDirection(62, 120, 120, 0), (double)shot["BallDirection"], 3);
                Assert.Equal("dsp2-bounce-back-data", (string)client.WaitFor("shotUpdateData")["SystemObject"]);
                Wait.Until(() => core.OnUi(() => core.MainForm.TotalShotsLabel.Text) == "Shots: 1", "the shot counter");
                // Each sent shot leaves a line starting with SendShotMessage in the shot log.
                Assert.Contains(core.OnUi(() => core.MainForm.ShotLogListBox.Items.Cast<string>().ToList()), l => l.StartsWith("SendShotMessage"));

                client.Command("trackingend");
                Wait.Until(() => DeviceInput.State("dsp_armed") == "0", "the device disarmed");
            }
        }
    }
}
