using TortaNex.Messaging.Models;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TortaNex.AutoShooter
{
    /// <summary>
    /// Links the slider rows and club combo box to the club bag and builds shots from the selected
    /// club plus slider offsets.
    /// </summary>
    class AutoShooterController
    {
        private AutoShooterClubData _autoShooterData = null;
        private ClubData _currentShotClubData;
        private Dictionary<int, AutoShooterItem> _sliders = null;
        private ComboBox _clubCB;
        private int _valueUpdateType = 0;

        /// <summary>
        /// Builds the controller for the Auto Shooter
        /// </summary>
        /// <param name="sliders">The array of AutoShooter Items, these will be the essentially be the rows on the screen</param>
        /// <param name="clubCB">The Combobox used to select the club/shot</param>
        public AutoShooterController(Dictionary<int, AutoShooterItem> sliders, ComboBox clubCB)
        {
            // Construction reads or creates the defaults file before any slider or combo box is
            // wired.
            _autoShooterData = new AutoShooterClubData();
            _currentShotClubData = new ClubData();
            _sliders = sliders;
            _clubCB = clubCB;
            SetupASSliders();
            SetupClubCB();
        }

        /// <summary>
        /// called by the form to reset all Sliders and numbers back to defaults
        /// </summary>
        public void SetDefaults()
        {
            // Reloading rebuilds Clubs, but _currentShotClubData keeps the object picked earlier,
            // so labels show that object's defaults.
            _autoShooterData.CompileClubs();

            // Value 3 marks a reset; UpdateValueLabelAS clears it back to 0 on the first label
            // written.
            _valueUpdateType = 3;
            UpdateValueLabelAS(1, _currentShotClubData.ShotMessageDefault.BallDirection.ToString());
            UpdateValueLabelAS(2, _currentShotClubData.ShotMessageDefault.BallSpeed.ToString());
            UpdateValueLabelAS(3, _currentShotClubData.ShotMessageDefault.LaunchAngle.ToString());
            UpdateValueLabelAS(4, _currentShotClubData.ShotMessageDefault.SpinAxis.ToString());
            UpdateValueLabelAS(5, _currentShotClubData.ShotMessageDefault.SpinRate.ToString());

            // Setting each slider back to 0 raises ValueChanged, which also stores a zero offset
            // in the current club.
            foreach (AutoShooterItem asi in _sliders.Values)
            {
                asi.TrackBar.BeginInvoke((MethodInvoker)delegate {
                    asi.TrackBar.Value = 0;
                });
            }

        }

        /// <summary>
        /// Initializes the Trackbars
        /// </summary>
        public void SetupASSliders()
        {
            foreach (var key in _sliders.Keys)
            {
                // key is captured per iteration, so each handler gets its own slider index.
                _sliders[key].TrackBar.ValueChanged += (sender, e) => TrackBar_ValueChanged(sender, e, key);
            }
        }

        /// <summary>
        /// sets up the club combobox
        /// </summary>
        public void SetupClubCB()
        {
            // Calling this again, as AddNewClub does, adds the handler once more, so a selection
            // change then runs the handler more than once.
            _clubCB.SelectedValueChanged += new EventHandler(ClubComboBox_SelectionChanged);

            var clubs = GetClubs();
            _clubCB.Items.Clear();
            _clubCB.Items.AddRange(clubs.ToArray());
        }

        /// <summary>
        /// Updates the given AutoShooter Identifier Label on the form to the given text
        /// </summary>
        /// <param name="label"></param>
        /// <param name="text"></param>
        public void UpdateLabelAS(int label, string text)
        {
            if (_sliders.ContainsKey(label))
            {
                _sliders[label].Label.BeginInvoke((MethodInvoker)delegate {
                    _sliders[label].Label.Text = text;
                });
            }
        }

        /// <summary>
        /// Updates the given AutoShooter Value Label on the form with the given text
        /// </summary>
        /// <param name="label"></param>
        /// <param name="text"></param>
        public void UpdateValueLabelAS(int labelIndex, string text)
        {
            if (_sliders.ContainsKey(labelIndex))
            {
                _sliders[labelIndex].ValueLabel.BeginInvoke((MethodInvoker)delegate {
                    _sliders[labelIndex].ValueLabel.Text = text;
                });
                if (_valueUpdateType == 1 || _valueUpdateType == 3)
                {
                    _valueUpdateType = 0;
                }
            }

        }

        /// <summary>
        /// Updates the shot TrackBar, typically used when manually updating via textboxes
        /// </summary>
        /// <param name="bar"></param>
        /// <param name="increase"></param>
        public void UpdateTrackBarAS(int bar, bool increase)
        {
            // Steps the slider by one and clamps the result to its Minimum and Maximum; an unknown
            // index does nothing.
            if (_sliders.ContainsKey(bar))
            {
                var curVal = _sliders[bar].TrackBar.Value;

                if (increase)
                {
                    curVal++;
                }
                else
                {
                    curVal--;
                }

                int newVal = 0;
                if (curVal > _sliders[bar].TrackBar.Maximum)
                {
                    newVal = _sliders[bar].TrackBar.Maximum;
                }
                else
                {
                    newVal = curVal < _sliders[bar].TrackBar.Minimum ? _sliders[bar].TrackBar.Minimum : curVal;
                }

                // Applied through BeginInvoke, so the value changes later on the UI thread, not
                // before this call returns.
                _sliders[bar].TrackBar.BeginInvoke((MethodInvoker)delegate {
                    _sliders[bar].TrackBar.Value = newVal;
                });
            }
        }

        /// <summary>
        /// Gets the club names for the combobox
        /// </summary>
        /// <returns>List - string</returns>
        public List<string> GetClubs()
        {
            return new List<string>(_autoShooterData.Clubs.Keys);
        }

        /// <summary>
        /// Updates the current shot message with the latest settings and sends that message to the simulator
        /// </summary>
        /// <param name="fsi"></param>
        public void GenerateShot(IFullSystemInterface fsi)
        {
            // Uses the last selected club; before any selection it is an empty "NONE" club with
            // zero values.
            ShotMessage sm = _currentShotClubData.CompileShotMessage(fsi);
            fsi.SendAutoShooterMessages(sm);
        }

        /// <summary>
        /// Gets the Current Club Data
        /// </summary>
        /// <returns>ClubData</returns>
        public ClubData GetCurClubData()
        {
            return _currentShotClubData;
        }

        public bool CheckIfClubNameExists(string name)
        {
            return _autoShooterData.CheckIfClubNameExists(name);
        }

        public void AddNewClub(ClubData cd)
        {
            if (this._autoShooterData.AddNewClubFromUI(cd))
            {
                SetupClubCB();
                SetDefaults();
            }
        }

        public void RemoveClub(string name)
        {
            _autoShooterData.RemoveClubFromList(name);
        }

        public void SaveClubBagToDir(string filePath)
        {
            _autoShooterData.SaveJsonFileToDir(filePath);
        }

        public void ImportFromSavedBag(string filePath)
        {
            _autoShooterData.PopulateFromImportedBag(filePath);
        }

        /// <summary>
        /// private method that does the actual calculation for adjusting the shot data
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="key"></param>
        private void TrackBar_ValueChanged(object sender, EventArgs e, int key)
        {
            // The slider value is stored as the club's offset and the adjusted value shown rounded
            // to two decimals, e.g. 183.7.
            if (_sliders.ContainsKey(key))
            {
                _valueUpdateType = 1;
                var diff = _sliders[key].TrackBar.Value;

                UpdateLabelAS(key, diff.ToString() + '%');
                var newValue = Math.Round(_currentShotClubData.UpdateValue(key, diff), 2);
                UpdateValueLabelAS(key, newValue.ToString());
            }

        }

        private void ClubComboBox_SelectionChanged(object sender, EventArgs e)
        {
            // Reads the combo box text, so a name not in the bag gives an empty "NONE" club.
            string clubName = _clubCB.Text;
            _currentShotClubData = _autoShooterData.GetClubData(clubName);
            SetDefaults();
        }
    }
}
