/*
 * Starts the core in Lite mode, where FormLite is the window, and drives that form's controls on
 * the UI thread through Core.OnUi. Each check is made on what a GameClient receives or on files
 * the form writes. StartLite stores a fresh key with a default License in GameLicenseSql before
 * connecting a client, so the client is authenticated. No cloud argument is passed in Lite mode.
 * The tests cover the socket server on port 12212, the auto shooter, and the CSV shooter under two
 * cultures together with its results file. They also cover the test error and ball status
 * messages, and saving and importing the club bag.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using TortaNex.Config;
using TortaNex.Messaging.Models;
using Xunit;

namespace TortaNex.Tests
{
    public class LiteTests
    {
        /// <summary>
        /// Lite mode as Program starts it, and a client authenticated with the test's own licence.
        /// </summary>
        private static (Core Core, GameClient Client) StartLite()
        {
            // The licence is stored after the core has started but before the client connects and
            // sends its key.
            var core = Core.Start("RuntimeMode=Lite");
            var key = GameClient.NewKey();
            new GameLicenseSql().InsertLicense(new License(), key);
            var client = new GameClient(key);
            client.WaitFor(m => (string)m["Type"] == "authresponse" && (string)m["Message"] == "true", "authresponse true");
            return (core, client);
        }

        [Fact]
        public void Lite_start_shows_the_shot_tool_and_serves_clients_without_the_installation_check()
        {
            // Lite mode needs no WriteSettings and no cloud address before it starts.
            using var core = Core.Start("RuntimeMode=Lite");

            Assert.True(core.OnUi(() => core.FormLite.Visible));
            Wait.Until(() =>
            {
                try
                {
                    // A successful connect, closed again straight away, shows that the server is
                    // listening.
                    using var probe = new TcpClient("127.0.0.1", 12212);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "the socket server");
        }

        [Fact]
        public void The_auto_shooter_fires_the_selected_club_adjusted_by_its_sliders()
        {
            var (core, client) = StartLite();
            using (core)
            using (client)
            {
                var form = core.FormLite;
                core.OnUi(() => form.ClubComboBox.SelectedItem = "Driver");
                // The third slider is set to 10. The shot's ball speed is then expected to be 167
                // raised by a tenth.
                core.OnUi(() => form.Sliders[2].TrackBar.Value = 10);
                core.OnUi(() => form.FireButton.PerformClick());

                var shot = client.WaitFor("shotData");
                // 167 × 1.1 = 183.7, compared to 2 decimal places. The launch angle of 10.9 is
                // expected to stay as it is.
                Assert.Equal(167 * 1.1, (double)shot["BallSpeed"], 2);
                Assert.Equal(10.9, (double)shot["LaunchAngle"], 2);
                // The update that follows the shot carries the same adjusted speed.
                Assert.Equal(167 * 1.1, (double)client.WaitFor("shotUpdateData")["BallSpeed"], 2);
            }
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void The_csv_shooter_fires_a_reference_shot_and_records_the_clients_result(string culture)
        {
            var (core, client) = StartLite();
            // The machine's culture, for every thread of the program.
            var machineCulture = CultureInfo.DefaultThreadCurrentCulture;
            // The UI thread's own culture is saved separately, because it may differ from the
            // default culture for new threads.
            var uiCulture = core.OnUi(() => System.Threading.Thread.CurrentThread.CurrentCulture);
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(culture);
            // Setting the culture on the UI thread matters because the form parses and formats the
            // CSV there.
            core.OnUi(() => System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(culture));
            // The try sits inside the using blocks, so finally restores the cultures while the
            // form is still open for OnUi.
            using (core)
            using (client)
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "tortanex-csv-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                var csv = Path.Combine(folder, "reference.csv");
                // The file has a header and two shots. The 7 Iron row is the first shot to be
                // fired.
                File.WriteAllLines(csv, new[] { "Club,Total,Carry,Ball Speed,Club Speed,Launch,Back Spin,Side Spin,Direction", "7 Iron,170,160,120,90,16.3,7000,100,1", "Driver,280,260,167,110,10.9,2700,-200,-2" });
                var form = core.FormLite;
                core.OnUi(() => form.CsvPathTextBox.Text = csv);
                core.OnUi(() => form.LoadCsvButton.PerformClick());
                // "1/2" shows the first of the two loaded rows.
                Wait.Until(() => core.OnUi(() => form.CsvShotLabel.Text).StartsWith("1/2 7 Iron"), "the first shot shown");

                core.OnUi(() => form.FireCsvShotButton.PerformClick());
                // 120 is the Ball Speed column of the 7 Iron row.
                Assert.Equal(120, (double)client.WaitFor("shotData")["BallSpeed"], 2);
                // Stepping to the next shot stays locked until the client reports the shot as
                // complete.
                Assert.False(core.OnUi(() => form.NextShotButton.Enabled));

                client.Send(new ShotCompleteMessage { CarryDistance = 150, TotalDistance = 165 });
                Wait.Until(() => core.OnUi(() => form.NextShotButton.Enabled), "the cycle buttons unlocked");
                var results = File.ReadAllLines(Path.Combine(folder, "reference-torbenia-shot-results.csv"));
                // The source row is followed by the client's carry and total, each with its
                // difference and its ratio to the client's value. Carry gives 150 − 160 = −10 and
                // −10 / 150 = −0.0667, and total gives 165 − 170 = −5 and −5 / 165 = −0.0303. The
                // dots and commas are expected to be the same under de-DE as under en-US.
                Assert.Equal("7 Iron,170,160,120,90,16.3,7000,100,1,150,-10,-0.0667,165,-5,-0.0303", results[1]);
                // The folder is removed only when every assertion has passed.
                Directory.Delete(folder, true);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = machineCulture;
                core.OnUi(() => System.Threading.Thread.CurrentThread.CurrentCulture = uiCulture);
            }
        }

        [Fact]
        public void A_test_error_and_a_ball_status_reach_the_client()
        {
            var (core, client) = StartLite();
            using (core)
            using (client)
            {
                core.OnUi(() => core.FormLite.TestErrorButton.PerformClick());
                Assert.Equal("Test error from TortaNex Lite", (string)client.WaitFor("errorCommMessage")["Message"]);

                // The input takes a decimal, and the client is expected to get 3.5 back as
                // TargetLineOffset.
                core.OnUi(() => core.FormLite.BallOffsetInput.Value = 3.5m);
                core.OnUi(() => core.FormLite.BallStatusButton.PerformClick());
                var status = client.WaitFor("cameraDetectionStatus");
                Assert.Equal(1, (int)status["CameraBallDetectionStatus"]);
                Assert.Equal(3.5, (double)status["TargetLineOffset"]);
            }
        }

        [Fact]
        public void The_club_bag_saves_and_imports()
        {
            using var core = Core.Start("RuntimeMode=Lite");
            var form = core.FormLite;
            var bag = Path.Combine(Path.GetTempPath(), "tortanex-bag-" + Guid.NewGuid().ToString("N") + ".json");
            // A unique club name, so that any earlier contents of the bag cannot satisfy the
            // checks.
            var club = "Club " + Guid.NewGuid().ToString("N");
            core.OnUi(() => form.ClubComboBox.SelectedItem = "Driver");
            core.OnUi(() => form.ClubNameTextBox.Text = club);
            // The new club is added while Driver is selected, with the name typed above.
            core.OnUi(() => form.AddClubButton.PerformClick());
            core.OnUi(() => form.ClubBagPathTextBox.Text = bag);
            core.OnUi(() => form.SaveClubBagButton.PerformClick());
            Assert.Contains(club, File.ReadAllText(bag));

            core.OnUi(() => form.ClubComboBox.SelectedItem = club);
            // After removal, the import is the only way the club can come back into the list.
            core.OnUi(() => form.RemoveClubButton.PerformClick());
            Assert.DoesNotContain(club, core.OnUi(() => form.ClubComboBox.Items.Cast<string>().ToList()));
            core.OnUi(() => form.ImportClubBagButton.PerformClick());
            Assert.Contains(club, core.OnUi(() => form.ClubComboBox.Items.Cast<string>().ToList()));

            core.OnUi(() => form.ClubComboBox.SelectedItem = club);
            // Removes the club again so it does not stay in the form's list.
            core.OnUi(() => form.RemoveClubButton.PerformClick());
            File.Delete(bag);
        }
    }
}
