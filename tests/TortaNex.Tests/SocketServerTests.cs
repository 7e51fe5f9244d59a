/*
 * Checks socket-server message handling against a connected test client. The cases are node
 * assignment and relay of shot begin and shot data to a node, and relays to fsos and fsupdater
 * clients that are not connected. They also cover the updater handshake, retyping and
 * disconnecting clients, a message split across two sends, and an unknown message type. Each test
 * first waits for the initialise response so the client is fully set up.
 */
using TortaNex.Messaging.Models;
using TortaNex.Server;
using Xunit;

namespace TortaNex.Tests
{
    public class SocketServerTests
    {
        [Fact]
        public void A_swing_catalyst_node_is_shown_and_gets_each_shots_begin_and_its_data()
        {
            // dsp2 is used so a shot can be armed and fired through DeviceInput.
            var (core, node, cloud) = TrackingTests.StartWithClient("dsp2");
            using (cloud)
            using (core)
            using (node)
            {
                TrackingTests.WaitForInitialize(node);
                // An imnodeassignment message with the SwingCatalyst type turns this client into a
                // node. The form's node label confirms it.
                node.Send(new { Type = "imnodeassignment", Node = new { Type = TortaNexNodeType.SwingCatalyst } });
                Wait.Until(() => core.OnUi(() => core.MainForm.NodeLabel.Text) == "Node connected", "the node indicator");

                node.Command("trackingstart");
                Wait.Until(() => DeviceInput.State("dsp_armed") == "1", "the device armed");
                DeviceInput.Shot(("vel_y", 250), ("vel_z", 1700), ("screen_x", 60), ("screen_y", 20));
                // swingcatbeginshot arrives when the shot begins, before the node answers with its
                // completed shot.
                node.WaitFor("swingcatbeginshot");

                node.Send(new ShotCompleteMessage { CarryDistance = 210, TotalDistance = 230 });
                var data = node.WaitFor("SwingCatShotMessage");
                // The CarryDistance the node sent comes back under the key Carry.
                Assert.Equal(210, (double)data["Carry"]);
                Assert.Equal(230, (double)data["TotalDistance"]);
            }
        }

        [Fact]
        public void Relays_without_their_client_fail_and_the_update_handshake_reaches_the_updater()
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("test");
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                // No fsos client is connected, so the client gets an error ack first. Then it gets
                // command-failed, whose message is "fsos-disconnected," plus the original message.
                client.Send(new { Type = "fsos", Command = "reboot", Message = "now" });
                client.WaitFor(m => (string)m["Type"] == "response" && (string)m["Message"] == "error" && (string)m["Command"] == "reboot", "the fsos error ack");
                Assert.Equal("fsos-disconnected,now", (string)client.WaitFor(m => (string)m["Command"] == "command-failed", "the fsos failure")["Message"]);
                client.Send(new { Type = "fsupdater", Command = "update", Message = "1.2" });
                // The fsupdater relay fails in the same way, but the failure comes back as
                // acknowledgecommand.
                Assert.Equal("fsu-disconnected,1.2", (string)client.WaitFor(m => (string)m["Command"] == "acknowledgecommand", "the fsupdater failure")["Message"]);

                // Behind the hidden updater key: the test gives the client the updater's type.
                core.Fsi.RefreshClient(1).Type = ClientType.FSUpdater;
                // After the retype, updateavailable is answered with ReadyForUpdate false, and the
                // system stays initialised.
                client.Command("updateavailable");
                Assert.False((bool)client.WaitFor(m => (string)m["Message"] == "tortanexReadyForUpdate", "the updater handshake")["ReadyForUpdate"]);
                Assert.True(core.Fsi.IsInitialized);
            }
        }

        [Fact]
        public void Clienttype_retypes_and_disconnect_drops_the_client_and_with_no_game_left_the_system()
        {
            var (core, game, cloud) = TrackingTests.StartWithClient("test");
            using (cloud)
            using (core)
            using (game)
            {
                TrackingTests.WaitForInitialize(game);
                var key = GameClient.NewKey();
                core.Fsi.UpdateLicense(new Config.License { DevKey = key });
                using var tracker = new GameClient(key);
                // The clienttype message is sent only after the tracker's authresponse has
                // arrived.
                tracker.WaitFor("authresponse");
                tracker.Send(new { Type = "clienttype", Command = "SWINGTRACKER" });
                // The first client has id 1 and the tracker id 2, which is why RefreshClient(2) is
                // checked.
                Wait.Until(() => core.Fsi.RefreshClient(2).Type == ClientType.SwingTracker, "the new client type");
                Wait.Until(() => core.OnUi(() => core.MainForm.ClientListBox.Items.Count) == 2, "both clients listed");

                game.Send(new { Type = "disconnect" });
                Wait.Until(() => core.OnUi(() => core.MainForm.ClientListBox.Items.Count) == 1, "the game client removed");
                // Removing the only game client uninitialises the system, even though the tracker
                // is still connected.
                Wait.Until(() => !core.Fsi.IsInitialized, "the system disconnected");
                Assert.Equal(ClientType.SwingTracker, ((IClient)core.OnUi(() => core.MainForm.ClientListBox.Items[0])).Type);
            }
        }

        [Fact]
        public void A_message_that_arrives_in_two_parts_is_read_whole_and_the_client_stays()
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("test");
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                // The JSON is cut in the middle of a key, and the pause sends the two halves
                // separately. The server must join them before it parses.
                client.SendText("{\"Type\":\"command\",\"Comm");
                System.Threading.Thread.Sleep(300);
                client.SendText("and\":\"boothdata\",\"Message\":\"\"}");
                client.WaitFor(m => (string)m["Type"] == "response" && (string)m["Message"] == "ack" && (string)m["Command"] == "boothdata", "the boothdata ack");
                Assert.False(client.Closed);
            }
        }

        [Fact]
        public void An_unknown_message_type_gets_an_error_response()
        {
            var (core, client, cloud) = TrackingTests.StartWithClient("test");
            using (cloud)
            using (core)
            using (client)
            {
                TrackingTests.WaitForInitialize(client);
                client.Send(new { Type = "Banana" });
                // The Command in the error response is the lowercase "banana", not the "Banana"
                // that was sent.
                client.WaitFor(m => (string)m["Type"] == "response" && (string)m["Message"] == "error" && (string)m["Command"] == "banana", "the error response");
            }
        }
    }
}
