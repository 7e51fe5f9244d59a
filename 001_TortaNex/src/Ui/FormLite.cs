/*
 * Builds the Lite window in code, in three columns: the auto shooter's sliders and club bag, the
 * CSV shooter, and the sim model and test tools. Each button is wired to the auto shooter, the CSV
 * shooter or the system interface. The Fsi setter must run before the CSV and test buttons are
 * used, because it creates the CSV shooter and those handlers call through Fsi. Firing a CSV shot
 * locks the previous and next buttons and sends the shot, and a later shot-complete goes through
 * UpdateShotCompleteValues to record the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using TortaNex.AutoShooter;
using TortaNex.Config;
using TortaNex.Messaging.Models;

namespace TortaNex.Ui
{
    /// <summary>
    /// The core's window in Lite mode: the shot tool that sends shots to the game clients by hand,
    /// from the auto shooter's club bag or from a CSV of reference shots. Its members are called
    /// from socket and pool threads, so each one runs itself on the UI thread.
    /// </summary>
    public class FormLite : Form
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly AutoShooterController _autoShooter;
        /// <summary>
        /// Set only through Fsi, which also rebuilds the CSV shooter.
        /// </summary>
        private IFullSystemInterface _fsi;
        /// <summary>
        /// Created by the Fsi setter, one for each system interface assigned.
        /// </summary>
        private CSVShooter _csvShooter;

        internal readonly ComboBox ClubComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Keyed 1 to 5, one slider per shot value, in the order of the names in the constructor.
        /// </summary>
        internal readonly Dictionary<int, AutoShooterItem> Sliders = new Dictionary<int, AutoShooterItem>();
        internal readonly Button FireButton = new Button { Text = "Fire" };
        internal readonly Button ResetButton = new Button { Text = "Reset" };
        internal readonly TextBox ClubNameTextBox = new TextBox();
        internal readonly Button AddClubButton = new Button { Text = "Add club" };
        internal readonly Button RemoveClubButton = new Button { Text = "Remove club" };
        internal readonly TextBox ClubBagPathTextBox = new TextBox();
        internal readonly Button SaveClubBagButton = new Button { Text = "Save bag" };
        internal readonly Button ImportClubBagButton = new Button { Text = "Import bag" };

        internal readonly TextBox CsvPathTextBox = new TextBox();
        internal readonly Button LoadCsvButton = new Button { Text = "Load CSV" };
        internal readonly Button PreviousShotButton = new Button { Text = "Previous" };
        internal readonly Button NextShotButton = new Button { Text = "Next" };
        internal readonly Button FireCsvShotButton = new Button { Text = "Fire CSV shot" };
        internal readonly Button ExportCsvButton = new Button { Text = "Export results" };
        internal readonly Label CsvShotLabel = new Label { Text = "No CSV loaded" };
        internal readonly ListBox CsvLogListBox = new ListBox { HorizontalScrollbar = true };
        internal readonly Label ShotCompleteLabel = new Label { Text = "" };

        /// <summary>
        /// Values in inches, read only when SetSimModel runs, not on each change.
        /// </summary>
        internal readonly NumericUpDown TeeToScreenInput = new NumericUpDown { Maximum = 1000, Value = 120 };
        internal readonly NumericUpDown TrackingWidthInput = new NumericUpDown { Maximum = 1000, Value = 120 };
        internal readonly NumericUpDown TrackingHeightInput = new NumericUpDown { Maximum = 1000, Value = 100 };
        internal readonly Button SetSimModelButton = new Button { Text = "Set sim model" };
        internal readonly CheckBox SwingVideoCheckBox = new CheckBox { Text = "Send swing video" };
        internal readonly TextBox SwingVideoPathTextBox = new TextBox();
        internal readonly Button TestErrorButton = new Button { Text = "Send test error" };
        /// <summary>
        /// Ranges from −100 to 100 with one decimal and is sent along with the ball-ready status.
        /// </summary>
        internal readonly NumericUpDown BallOffsetInput = new NumericUpDown { Minimum = -100, Maximum = 100, DecimalPlaces = 1 };
        internal readonly Button BallStatusButton = new Button { Text = "Ball ready" };

        /// <summary>
        /// Setting it also hands the tools the system interface and the sim model of the inputs.
        /// </summary>
        public IFullSystemInterface Fsi
        {
            get => _fsi;
            set
            {
                _fsi = value;
                // A new CSV shooter is built against the new interface each time Fsi is assigned.
                _csvShooter = new CSVShooter(this, value);
                // Pushes the current input values as the sim model at once, so the interface has
                // one before any button is pressed.
                SetSimModel();
            }
        }

        public FormLite(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            Text = "TortaNex Lite";
            ClientSize = new Size(1000, 600);

            // Index 0 is empty so that slider index i, from 1 to 5, picks its name directly.
            var names = new[] { "", "Direction", "Speed", "Launch angle", "Spin axis", "Spin rate" };
            var x = 10;
            var y = 10;
            Place(new Label { Text = "Club" }, ref y, x);
            Place(ClubComboBox, ref y, x);
            for (var i = 1; i <= 5; i++)
            {
                // Each trackbar runs from −50 to 50, with its label starting at 0%.
                var item = new AutoShooterItem(i, new Label { Text = "0%" }, new Label(), new TextBox(), new TrackBar { Minimum = -50, Maximum = 50, TickFrequency = 10 });
                Sliders.Add(i, item);
                var name = new Label { Text = names[i] };
                name.SetBounds(x, y, 200, 18);
                item.TrackBar.SetBounds(x, y + 18, 200, 36);
                item.Label.SetBounds(x + 210, y + 18, 60, 24);
                item.ValueLabel.SetBounds(x + 275, y + 18, 80, 24);
                Controls.AddRange(new Control[] { name, item.TrackBar, item.Label, item.ValueLabel });
                // Each slider block takes 56 pixels: an 18-pixel name row, then a 36-pixel track
                // with its two labels beside it.
                y += 56;
            }
            foreach (var control in new Control[] { FireButton, ResetButton, ClubNameTextBox, AddClubButton, RemoveClubButton, ClubBagPathTextBox, SaveClubBagButton, ImportClubBagButton })
            {
                Place(control, ref y, x);
            }

            // The second column starts at x 380 and from the top again; the third starts at 640.
            x = 380;
            y = 10;
            foreach (var control in new Control[] { CsvPathTextBox, LoadCsvButton, PreviousShotButton, NextShotButton, FireCsvShotButton, ExportCsvButton, CsvShotLabel, ShotCompleteLabel })
            {
                Place(control, ref y, x);
            }
            // After eight controls, y is 10 + 8 × 28 = 234, so the 340-pixel log ends at 574,
            // inside the 600-pixel client area.
            CsvLogListBox.SetBounds(x, y, 240, 340);
            Controls.Add(CsvLogListBox);

            x = 640;
            y = 10;
            foreach (var control in new Control[] { new Label { Text = "Tee to screen (in)" }, TeeToScreenInput, new Label { Text = "Tracking width (in)" }, TrackingWidthInput, new Label { Text = "Tracking height (in)" }, TrackingHeightInput, SetSimModelButton, SwingVideoCheckBox, SwingVideoPathTextBox, TestErrorButton, new Label { Text = "Ball offset (in)" }, BallOffsetInput, BallStatusButton })
            {
                Place(control, ref y, x);
            }

            // Built after the sliders and combo box exist, since it is handed both.
            _autoShooter = new AutoShooterController(Sliders, ClubComboBox);
            // Uses the Fsi that is current when the button is clicked.
            FireButton.Click += (s, e) => _autoShooter.GenerateShot(Fsi);
            ResetButton.Click += (s, e) => _autoShooter.SetDefaults();
            AddClubButton.Click += (s, e) => AddClub();
            RemoveClubButton.Click += (s, e) =>
            {
                _autoShooter.RemoveClub(ClubComboBox.Text);
                // The combo box is refilled after a removal or an import so that it shows the bag
                // as the auto shooter now holds it.
                ShowClubs();
            };
            SaveClubBagButton.Click += (s, e) => _autoShooter.SaveClubBagToDir(ClubBagPathTextBox.Text);
            ImportClubBagButton.Click += (s, e) =>
            {
                _autoShooter.ImportFromSavedBag(ClubBagPathTextBox.Text);
                ShowClubs();
            };

            LoadCsvButton.Click += (s, e) => _csvShooter.LoadFile(CsvPathTextBox.Text);
            PreviousShotButton.Click += (s, e) => _csvShooter.LoadPreviousShot();
            NextShotButton.Click += (s, e) => _csvShooter.LoadNextShot();
            FireCsvShotButton.Click += (s, e) =>
            {
                // Locking first keeps the current shot from changing between sending it and
                // ShotFired.
                ToggleCycleButtonLock(false);
                Fsi.SendAutoShooterMessages(_csvShooter.GetCurrentShotMessage());
                _csvShooter.ShotFired();
            };
            ExportCsvButton.Click += (s, e) => _csvShooter.ExportFile("");

            SetSimModelButton.Click += (s, e) => SetSimModel();
            // Sends the checkbox state after the click together with the path typed at that
            // moment.
            SwingVideoCheckBox.Click += (s, e) => Fsi.SetLiteEIFMode(SwingVideoCheckBox.Checked, SwingVideoPathTextBox.Text);
            TestErrorButton.Click += (s, e) => Fsi.FireFakeLiteErrorMessage(new ErrorCommMessage("Test error from TortaNex Lite", "0.1", 1, false, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            // Sends status 101 with the offset input converted to double.
            BallStatusButton.Click += (s, e) => Fsi.TriggerIonBallStatusFromLite(101, (double)BallOffsetInput.Value);
        }

        /// <summary>
        /// Setting TopIndex to the index that Add returns scrolls the list to the new line.
        /// </summary>
        public void NewCSVLogLine(string line) => this.OnUi(() => CsvLogListBox.TopIndex = CsvLogListBox.Items.Add(line));

        /// <summary>
        /// For shot 3 of 10 with a club named Driver, the label starts "3/10 Driver:" and then
        /// shows speed, launch angle, times fired and the two carry values.
        /// </summary>
        public void DisplayShotInfo(CSVShot shot, int shotNumber, int shotCount) => this.OnUi(() =>
            CsvShotLabel.Text = $"{shotNumber}/{shotCount} {shot.ClubName}: {shot.BallSpeed} mph, {shot.LaunchAngle}°, fired {shot.ShotCounter}x, carry {shot.Carry_TORBENIA} ({shot.Carry_E6})");

        /// <summary>
        /// True unlocks the previous and next buttons, false locks them until a result arrives.
        /// </summary>
        public void ToggleCycleButtonLock(bool unlocked) => this.OnUi(() =>
        {
            PreviousShotButton.Enabled = unlocked;
            NextShotButton.Enabled = unlocked;
        });

        /// <summary>
        /// A client's shot-complete: the result of a fired CSV shot is recorded with it.
        /// </summary>
        public void UpdateShotCompleteValues(float carry, float total) => this.OnUi(() =>
        {
            ShotCompleteLabel.Text = $"Carry {carry}, total {total}";
            // The flag makes a result count once. It is cleared before UpdateShotValues, so a
            // shot-complete that no CSV shot caused only updates the label.
            if (_csvShooter.CSVShotFired)
            {
                _csvShooter.CSVShotFired = false;
                _csvShooter.UpdateShotValues(carry, total);
            }
        });

        /// <summary>
        /// Only the count is logged, through NewCSVLogLine and so on the UI thread; the shots are
        /// not kept here.
        /// </summary>
        public void ReceiveShotsFromCloud(List<ShotMessage> shots) => NewCSVLogLine($"{shots.Count} shots received from the cloud");

        private void AddClub()
        {
            // An empty name, or one already in the bag, is refused with a log line and nothing is
            // added.
            if (ClubNameTextBox.Text.Length == 0 || _autoShooter.CheckIfClubNameExists(ClubNameTextBox.Text))
            {
                NewCSVLogLine($"A club needs a new name: \"{ClubNameTextBox.Text}\"");
                return;
            }

            // The new club takes the current slider values, compiled into a shot message, under
            // the typed name.
            _autoShooter.AddNewClub(new ClubData(_autoShooter.GetCurClubData().CompileShotMessage(Fsi)) { ClubName = ClubNameTextBox.Text });
        }

        private void ShowClubs()
        {
            ClubComboBox.Items.Clear();
            ClubComboBox.Items.AddRange(_autoShooter.GetClubs().ToArray());
        }

        /// <summary>
        /// Lite mode loads no settings: its sim model comes from the inputs, with the test devices.
        /// </summary>
        private void SetSimModel()
        {
            var settings = _serviceProvider.GetRequiredService<TortaNexSettings>();
            // SetLiteMode runs first so that the input values written after it are the ones handed
            // to the interface.
            settings.SetLiteMode();
            settings.TrackingConfig.TeeToScreen = (double)TeeToScreenInput.Value;
            settings.TrackingConfig.TrackingWidth = (double)TrackingWidthInput.Value;
            settings.TrackingConfig.TrackingHeight = (double)TrackingHeightInput.Value;
            Fsi.SetSimModelFromTortaNexLite(settings);
        }

        /// <summary>
        /// Stacks controls down a column: each gets 200×24 at (x, y), then y moves down 28, for
        /// example from 10 to 38.
        /// </summary>
        private void Place(Control control, ref int y, int x)
        {
            control.SetBounds(x, y, 200, 24);
            Controls.Add(control);
            y += 28;
        }
    }
}
