/*
 * Loads a CSV of recorded shots, one per line after a header, into CSVShot objects keyed 1 to N,
 * and builds each shot's ShotMessage as it loads. _currentShot is the position used by
 * next/previous navigation, ShotFired and UpdateShotValues, and every change of shot is shown
 * through FormLite.DisplayShotInfo. When simulator carry and total arrive through
 * UpdateShotValues, the current shot's differences are worked out and the whole set is written to
 * a results file beside the source. I/O failures while reading or writing are reported through
 * NewCSVLogLine rather than thrown.
 */
using TortaNex.Messaging.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TortaNex.AutoShooter
{
    public class CSVShooter
    {
        readonly IFullSystemInterface _fsi = null;
        readonly Ui.FormLite _fl;
        /// <summary>
        /// Key of the shown shot; 0 means none is loaded yet, and no shot key matches it.
        /// </summary>
        private int _currentShot = 0;

        /// <summary>
        /// Set by ShotFired; this class never sets it back to false.
        /// </summary>
        public bool CSVShotFired { get; set; }
        public Dictionary<int, CSVShot> Shots = new Dictionary<int, CSVShot>();

        /// <summary>
        /// Path of the last existing file given to LoadFile; GetDefaultSaveFile builds the results
        /// path from it.
        /// </summary>
        private string _sourceFile = "";

        public CSVShooter(Ui.FormLite fl, IFullSystemInterface fsi)
        {
            _fl = fl;
            _fsi = fsi;
        }

        /// <summary>
        /// Replaces all shots from the file. Shots is cleared before reading, so an I/O failure
        /// leaves an empty set while _currentShot keeps its old value. Only IOException is caught
        /// here.
        /// </summary>
        public void LoadFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                _sourceFile = filePath;
                Shots = new Dictionary<int, CSVShot>();
                try
                {
                    var lines = FileHelper.SplitStringOnNewLine(File.ReadAllText(filePath));
                    // Starts at 1 to skip the header line; shot keys count the shots from 1, so a
                    // skipped short line leaves no gap in the keys.
                    for (int i = 1; i < lines.Length; i++)
                    {
                        Console.WriteLine($"Line {i + 1}: {lines[i]}");
                        var items = lines[i].Split(',');
                        // A line with no comma, such as a blank one, is skipped. A line with fewer
                        // than fifteen values still loads, with the missing ones as 0.
                        if (items.Length > 1)
                        {
                            var shot = new CSVShot
                            {
                                ClubName = items[0],
                                Total_E6 = ParseVal(items, 1),
                                Carry_E6 = ParseVal(items, 2),
                                BallSpeed = ParseVal(items, 3),
                                ClubSpeed = ParseVal(items, 4),
                                LaunchAngle = ParseVal(items, 5),
                                BackSpin = ParseVal(items, 6),
                                SideSpin = ParseVal(items, 7),
                                BallDirection = ParseVal(items, 8),
                                Carry_TORBENIA = ParseVal(items, 9),
                                Carry_Diff = ParseVal(items, 10),
                                Carry_Diff_Perc = ParseVal(items, 11),
                                Total_TORBENIA = ParseVal(items, 12),
                                Total_Diff = ParseVal(items, 13),
                                Total_Diff_Perc = ParseVal(items, 14)
                            };

                            // Uses the tracking configuration from _fsi as it is at load time to
                            // work out the shot's screen position.
                            shot.CompileShotMessage(_fsi);

                            Shots.Add(Shots.Count + 1, shot);
                        }
                    }
                    // Navigation uses positions 1..Count, the keys of the shots.
                    if (Shots.Count > 0)
                    {
                        _currentShot = 1;
                        LoadShot(1);
                    }
                }
                catch (IOException ex)
                {
                    Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
                    _fl.NewCSVLogLine("ERROR: Failed to load from file. File might be open by another application.");
                }
            }
            else
            {
                _fl.NewCSVLogLine("ERROR: Failed to locate file.");
            }
        }

        /// <summary>
        /// A missing column, empty cell or unparseable value gives 0; values use a dot decimal on
        /// any machine.
        /// </summary>
        private static float ParseVal(string[] vals, int index)
        {
            try
            {
                var rv = 0f;
                if (index < vals.Length)
                {
                    if (vals[index].Length > 0)
                    {
                        rv = Single.Parse(vals[index], CultureInfo.InvariantCulture);
                    }
                }
                return rv;
            }
            catch (FormatException ex)
            {
                Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
                return 0;
            }
        }
        /// <summary>
        /// An empty target means the default results file. Rows are written in key order with every
        /// column filled, and the last row has no trailing newline; with no shots only the header
        /// is written. Directory creation sits outside the try, so its failure is not caught here.
        /// </summary>
        public void ExportFile(string targetPath)
        {
            if (targetPath.Length < 1)
            {
                targetPath = GetDefaultSaveFile();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            // Column order must match the field order of CSVShot.ExportCSV with fullValue true.
            string fileContent = "Club,E6 Total,E6 Carry,E6 Ball Speed,E6 Club Speed,E6 Launch Angle,E6 Back Spin,E6 Side Spin,E6 Direction,ALRATO Carry,Carry Diff Yards,Carry Diff %,ALRATO Total,Total Diff Yards,Total Diff %" + Environment.NewLine;
            List<int> keys = new List<int>(Shots.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                if (Shots.ContainsKey(key))
                {
                    fileContent += Shots[key].ExportCSV(true, i + 1 == keys.Count);
                }
            }

            try
            {
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                File.WriteAllText(targetPath, fileContent);
            }
            catch (IOException ex)
            {
                Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
                _fl.NewCSVLogLine("ERROR: Failed to save to file. File might be open by another application.");
            }

        }

        /// <summary>
        /// Stops at the last shot and shows it again rather than wrapping; with no shots nothing is
        /// shown.
        /// </summary>
        public void LoadNextShot()
        {
            if (_currentShot < Shots.Count)
            {
                _currentShot++;
            }

            LoadShot(_currentShot);
        }

        /// <summary>
        /// Stops at shot 1 rather than wrapping.
        /// </summary>
        public void LoadPreviousShot()
        {
            if (_currentShot > 1)
            {
                _currentShot--;
            }

            LoadShot(_currentShot);
        }

        private void LoadShot(int shotId)
        {
            if (Shots.ContainsKey(shotId))
            {
                var shot = Shots[shotId];
                _fl.DisplayShotInfo(shot, shotId, Shots.Count);
            }

        }

        /// <summary>
        /// Stores the simulator's carry and total on the current shot, rewrites the full results
        /// file to the default path and refreshes the display. ToggleCycleButtonLock(true) is
        /// called even when no shot is current.
        /// </summary>
        public void UpdateShotValues(float fsCarry, float fsTotal)
        {
            if (Shots.ContainsKey(_currentShot))
            {
                Shots[_currentShot].UpdateTORBENIAValues(fsCarry, fsTotal);
                ExportFile("");
                LoadShot(_currentShot);
            }

            _fl.ToggleCycleButtonLock(true);
        }

        /// <summary>
        /// For source "C:\data\shots.csv" this gives "C:\data\shots-torbenia-shot-results.csv".
        /// </summary>
        public string GetDefaultSaveFile()
        {
            // default desired path is the SAME file that we are reading from
            string targetPath = Path.Combine(Path.GetDirectoryName(_sourceFile),
                Path.GetFileNameWithoutExtension(_sourceFile) + "-torbenia-shot-results"
                + Path.GetExtension(_sourceFile));

            // make sure that directory we chose actually exists and we have write access to it
            // otherwise:
            if (!Directory.Exists(Path.GetDirectoryName(targetPath)))
            {
                // we use the user's desktop as it is common for Windows to be locked down
                // and we don't want windows 11's rampant desire to move special folders onto 
                // OneDrive to be a problem
                targetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetFileName(targetPath));
            }

            return targetPath;
        }

        /// <summary>
        /// With no current shot this returns a new empty ShotMessage that is not stored anywhere.
        /// </summary>
        public ShotMessage GetCurrentShotMessage()
        {
            if (!Shots.ContainsKey(_currentShot))
            {
                return new ShotMessage();
            }

            return Shots[_currentShot].ShotMessage;
        }

        /// <summary>
        /// CSVShotFired is set even if no shot is loaded. The counter rises only for an existing
        /// shot, and reloading the shot shows the new count.
        /// </summary>
        public void ShotFired()
        {
            CSVShotFired = true;
            if (Shots.ContainsKey(_currentShot))
            {
                Shots[_currentShot].ShotCounter++;
                LoadShot(_currentShot);
            }
        }
    }

}
