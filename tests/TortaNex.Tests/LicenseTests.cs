using System;
using System.Collections.Generic;
using System.Linq;
using TortaNex.Config;
using Xunit;

namespace TortaNex.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void A_client_whose_key_the_store_does_not_hold_is_refused_and_disconnected()
        {
            Core.WriteSettings();
            using var cloud = new GameCheckPassed();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);

            // A fresh key that was never stored, so the core must refuse it.
            using var client = new GameClient(GameClient.NewKey());
            Wait.Until(() => client.Closed, "the disconnect");
            // Looks at everything the client received before the close: no authresponse may say
            // true.
            Assert.DoesNotContain(client.Messages(), m => (string)m["Type"] == "authresponse" && (string)m["Message"] == "true");
            // A refused client must not remain in the form's client list.
            Assert.Equal(0, core.OnUi(() => core.MainForm.ClientListBox.Items.Count));
        }

        [Fact]
        public void A_client_with_a_stored_licence_is_authenticated_and_initialises_the_system()
        {
            Core.WriteSettings();
            using var cloud = new GameCheckPassed();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);
            core.Fsi.ValidateConnection(true);
            var key = GameClient.NewKey();
            // The licence is stored before the client connects with the same key.
            core.Fsi.UpdateLicense(new License { DevKey = key, GameID = 3 });

            using var client = new GameClient(key);
            client.WaitFor(m => (string)m["Type"] == "authresponse" && (string)m["Message"] == "true", "authresponse true");
            // Initialize is expected to answer "good" only after authentication has succeeded.
            client.WaitFor(m => (string)m["Type"] == "response" && (string)m["Command"] == "initialize" && (string)m["Message"] == "good", "initialize good");
            Assert.Equal(1, (int)client.WaitFor("boothData")["SimID"]);
            Wait.Until(() => core.OnUi(() => core.MainForm.ClientListBox.Items.Count) == 1, "the client in the list");
            Assert.Matches(@"^\d+: Game 127\.0\.0\.1$", core.OnUi(() => core.MainForm.ClientListBox.GetItemText(core.MainForm.ClientListBox.Items[0])));
            Assert.False(client.Closed);
        }

        [Fact]
        public void Licences_stored_one_by_one_and_as_a_pack_are_there_after_a_restart_of_the_store()
        {
            var one = GameClient.NewKey();
            var pack = new List<License> { new License { DevKey = GameClient.NewKey(), GameID = 4 }, new License { DevKey = GameClient.NewKey(), GameID = 5 } };
            // Both calls go through one store instance: a single licence with its key, then a pack
            // of two licences with GameIDs 4 and 5.
            var store = new GameLicenseSql();
            store.InsertLicense(new License { GameID = 2 }, one);
            store.InsertLicensePack(pack);

            // A second instance stands in for a restart, so the licences must be read from where
            // the first one put them.
            var restarted = new GameLicenseSql();
            Assert.Equal(2, restarted.PullLicense(one).GameID);
            Assert.Equal(new[] { 4, 5 }, pack.Select(l => restarted.PullLicense(l.DevKey).GameID));
            // An unknown key is expected to give back a License whose DevKey equals "".
            Assert.Equal("", restarted.PullLicense(GameClient.NewKey()).DevKey);
        }

        [Fact]
        public void Hardware_info_reaches_the_cloud_with_this_machines_facts()
        {
            Core.WriteSettings();
            using var cloud = new CloudStandIn();
            using var core = Core.Start("RuntimeMode=Normal", cloud.ConfigArg);

            Wait.Until(() => cloud.Get("api/hardware").Count > 0, "the hardware info");
            var hardware = cloud.Get("api/hardware")[0];
            Assert.Equal(Environment.MachineName, (string)hardware["MachineName"]);
            Assert.Equal(Environment.ProcessorCount, (int)hardware["ProcessorCount"]);
            Assert.Equal(1, (int)hardware["SimID"]);
        }
    }
}
