/*
 * Gathers the application's runtime settings from the setup tool and a local JSON config, writes
 * the local options back, and derives sport-specific tracking choices. Populate loads core setup
 * through PopulateDataFromSystool, which prefers the tool's JSON save file and falls back to its
 * SQLite save database, writing into both this object and the shared TrackingConfiguration. Only
 * if that succeeds are local options overlaid with PopulateFromJson, and only then are camera
 * driver files copied for IonDevice. SaveToJson writes the same local keys PopulateFromJson reads,
 * and assigning SportTargetType recomputes the linescan sport and ball size, consulting a per-game
 * ini first.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using TortaNex.Handlers;
using TortaNex.Tracking.Shot;
using TortaNex.Tracking.Swing;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TortaNex.Config
{
    public class TortaNexSettings
    {
        private readonly ILogger _logger;
        private readonly FileHelper _fileHelper;
        /// <summary>
        /// Default target of SaveToJson and the same path PopulateFromJson reads, so a save with no
        /// argument is picked up on the next load.
        /// </summary>
        private readonly string _filePath = FileHelper.JsonConfigPath;
        /// <summary>
        /// Initialised directly rather than through the property, so AssignGameType does not run at
        /// construction and BallSizeTarget and LinescanSportType keep their golf initializers until
        /// SportTargetType is first assigned.
        /// </summary>
        private GameType _sportTargetType = GameType.Golf;

        public TrackingConfiguration TrackingConfig { get; set; }

        /// <summary>
        /// Only written when the putting mode parses as Short; in other modes it keeps whatever it
        /// held, which the database loader resets to 0 beforehand but the JSON save-file loader
        /// does not.
        /// </summary>
        public double IonPuttingAutoDistance { get; set; }

        public bool DualIon { get; set; }

        public bool LegacyIonSupport { get; set; }

        /// <summary>
        /// Each assignment, even of the current value, reruns AssignGameType, which reads a game
        /// ini file from disk and recomputes LinescanSportType and BallSizeTarget.
        /// </summary>
        public GameType SportTargetType
        {
            get
            {
                return _sportTargetType;
            }
            set
            {
                _sportTargetType = value;
                AssignGameType(value);
            }
        }

        public bool UseIon3PostShotScreen { get; set; }

        public int UpdateMessageFallbackDelay { get; set; }

        public bool RequireIonArmedTracks { get; set; }

        /// <summary>
        /// Stays -1 until a setup-tool load or SetLiteMode sets it; the database loader sets 0
        /// before reading the licenses table, so a missing licence row leaves 0.
        /// </summary>
        public int SimID { get; set; } = -1;

        public string TrackingDevice { get; set; } = "DSP2";

        public string IonDevice { get; set; } = "Ion3";

        public IonPuttingModeType IonPuttingMode { get; set; } = IonPuttingModeType.Off;

        public bool AllowChipOnGreen { get; set; } = true;

        public string DedicatedNetworkAssignment { get; set; } = "0.0.0";

        /// <summary>
        /// -1 is the no-override sentinel: PopulateFromJson passes any other value on to
        /// MathHelper.SetFudgeOffset, which then scales TrackingConfiguration.ImageHeight.
        /// </summary>
        public float FovOffsetOverrideValue { get; set; } = -1f;

        public bool RequireIonArmedLinescan { get; set; } = true;

        public bool SaveDspAdvancedLogs { get; set; } = true;

        /// <summary>
        /// Only AssignGameType changes this and LinescanSportType, through their private setters.
        /// </summary>
        public float BallSizeTarget { get; private set; } = 1.7f;

        public LinescanWrapper.SPORTS LinescanSportType { get; private set; } = LinescanWrapper.SPORTS.SPORT_GOLF;

        public string GCSProcessName { get; set; } = "None";

        public string GCRProcessName { get; set; } = "None";

        public string SimGluePath { get; set; } = "None";

        /// <summary>
        /// Leaves the logger, file helper and TrackingConfig null; the loading, copying and version
        /// methods dereference them, so only the three-argument constructor suits those calls.
        /// </summary>
        public TortaNexSettings()
        {
        }

        public TortaNexSettings(ILogger<TortaNexSettings> logger, TrackingConfiguration trackingConfiguration, FileHelper fileHelper)
        {
            _logger = logger;
            _fileHelper = fileHelper;
            TrackingConfig = trackingConfiguration;
        }

        /// <summary>
        /// Switches to test devices with SimID 0 without touching TrackingConfig; both setup-tool
        /// loaders overwrite all three values again.
        /// </summary>
        public void SetLiteMode()
        {
            SimID = 0;
            TrackingDevice = "TEST";
            IonDevice = "TEST";
        }

        /// <summary>
        /// Passes the IonDevice held at call time, so the result follows whatever the last load or
        /// SetLiteMode left there.
        /// </summary>
        public bool ValidateIon3MinimumVersion()
        {
            return _fileHelper.ValidateIon3MinimumVersion(IonDevice);
        }

        public SoftwareVersionCheckData GetVersionInfo(int product)
        {
            return _fileHelper.GetVersionInfo(product);
        }

        /// <summary>
        /// Driver files are copied only after a successful load, because the choice of files
        /// depends on the IonDevice the load sets; a failed load returns false without copying
        /// anything.
        /// </summary>
        public bool Populate()
        {
            _logger.LogTrace("Populate called");
            bool populated = PopulateDataFromSystool();
            if (populated)
            {
                CopyIonCameraAssemblies();
            }
            return populated;
        }

        public void CopyIonCameraAssemblies()
        {
            _logger.LogTrace("CopyIonCameraAssemblies called");
            _logger.LogDebug("Copying {IonDevice} driver files", IonDevice);
            // Matching is exact and case-sensitive, so only the lowercase names select a first
            // copy step; any other value, such as the "Ion3" initializer, goes straight to
            // CopyFilesRoundTwo, which runs for every device.
            switch (IonDevice)
            {
                case "ion2":
                    _fileHelper.CopyIon2Files(TrackingConfig);
                    break;
                case "ion2.5":
                    _fileHelper.CopyIon25Files();
                    break;
                case "ion3":
                    _fileHelper.CopyIon3Files();
                    break;
            }
            _fileHelper.CopyFilesRoundTwo(IonDevice, TrackingConfig);
        }

        /// <summary>
        /// Overlays local options onto the current values, and an absent key leaves its property
        /// unchanged. Each value is read through its text form and parsed, so both true and "true"
        /// work for a boolean. A value that fails to parse throws, is logged, and makes the method
        /// return false; the keys before it stay applied and the fudge offset is not set.
        /// </summary>
        public bool PopulateFromJson()
        {
            _logger.LogTrace("PopulateFromJson called");
            string configPath = FileHelper.JsonConfigPath;
            bool success = false;
            if (File.Exists(configPath))
            {
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(configPath));
                    LegacyIonSupport = json.ContainsKey("LegacyIonSupport") ? bool.Parse(json.Property("LegacyIonSupport").Value.ToString()) : LegacyIonSupport;
                    AllowChipOnGreen = json.ContainsKey("AllowChipOnGreen") ? bool.Parse(json.Property("AllowChipOnGreen").Value.ToString()) : AllowChipOnGreen;
                    DedicatedNetworkAssignment = json.ContainsKey("DedicatedNetworkAssignment") ? json.Property("DedicatedNetworkAssignment").Value.ToString() : DedicatedNetworkAssignment;
                    DualIon = json.ContainsKey("DualIon") ? bool.Parse(json.Property("DualIon").Value.ToString()) : DualIon;
                    UseIon3PostShotScreen = json.ContainsKey("UseIon3PostShotScreen") ? bool.Parse(json.Property("UseIon3PostShotScreen").Value.ToString()) : UseIon3PostShotScreen;
                    FovOffsetOverrideValue = json.ContainsKey("FovOffsetOverrideValue") ? float.Parse(json.Property("FovOffsetOverrideValue").Value.ToString()) : FovOffsetOverrideValue;
                    UpdateMessageFallbackDelay = json.ContainsKey("UpdateMessageFallbackDelay") ? int.Parse(json.Property("UpdateMessageFallbackDelay").Value.ToString()) : UpdateMessageFallbackDelay;
                    RequireIonArmedTracks = json.ContainsKey("RequireIonArmedTracks") ? bool.Parse(json.Property("RequireIonArmedTracks").Value.ToString()) : RequireIonArmedTracks;
                    RequireIonArmedLinescan = json.ContainsKey("RequireIonArmedLinescan") ? bool.Parse(json.Property("RequireIonArmedLinescan").Value.ToString()) : RequireIonArmedLinescan;
                    SaveDspAdvancedLogs = json.ContainsKey("SaveDspAdvancedLogs") ? bool.Parse(json.Property("SaveDspAdvancedLogs").Value.ToString()) : SaveDspAdvancedLogs;
                    // An absent key or an explicit -1 leaves MathHelper's offset as it was; any
                    // other value, e.g. 1.05, is passed through again on every load.
                    if (FovOffsetOverrideValue != -1f)
                    {
                        _logger.LogDebug("FovOffset submitted. New value: {FovOffsetOverrideValue}", FovOffsetOverrideValue);
                        MathHelper.SetFudgeOffset(FovOffsetOverrideValue);
                    }
                    success = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while parsing the JSON config. Details {@Exception}", ex.GetType(), ex);
                }
            }
            else
            {
                // A missing file counts as success: defaults are written out by serializing this
                // object, and the current values stay in use.
                _logger.LogWarning("The systool config file could not be found at the provided path ({ConfigPath}). Generating a default settings file...", configPath);
                GenerateDefaultSettingsFile(configPath);
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Builds the JSON by hand with the same ten keys PopulateFromJson reads. Booleans are
        /// lowercased into JSON literals, and the float uses invariant culture so 1.5 stays 1.5
        /// rather than 1,5 under a comma-decimal culture. The last key has no trailing comma.
        /// </summary>
        public void SaveToJson(string path = "")
        {
            string json = "{\n\"LegacyIonSupport\": " + LegacyIonSupport.ToString().ToLower() + ",\n";
            json = json + "\"AllowChipOnGreen\": " + AllowChipOnGreen.ToString().ToLower() + ",\n";
            json = json + "\"DedicatedNetworkAssignment\": \"" + DedicatedNetworkAssignment + "\",\n";
            json = json + "\"DualIon\": " + DualIon.ToString().ToLower() + ",\n";
            json = json + "\"UseIon3PostShotScreen\": " + UseIon3PostShotScreen.ToString().ToLower() + ",\n";
            json = json + "\"FovOffsetOverrideValue\": " + FovOffsetOverrideValue.ToString(CultureInfo.InvariantCulture) + ",\n";
            json = json + "\"UpdateMessageFallbackDelay\": " + UpdateMessageFallbackDelay.ToString() + ",\n";
            json = json + "\"RequireIonArmedTracks\": " + RequireIonArmedTracks.ToString().ToLower() + ",\n";
            json = json + "\"RequireIonArmedLinescan\": " + RequireIonArmedLinescan.ToString().ToLower() + ",\n";
            json = json + "\"SaveDspAdvancedLogs\": " + SaveDspAdvancedLogs.ToString().ToLower() + "\n}";
            // An empty path selects the default config path.
            if (path.Length < 1)
            {
                path = _filePath;
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// The JSON save file wins whenever it exists, and the database is read only in its
        /// absence. The ion2 local ini is read whatever the load result. The &amp;&amp;
        /// short-circuits, so the local JSON overlay runs only after a successful setup-tool load.
        /// </summary>
        public bool PopulateDataFromSystool()
        {
            bool success;
            if (File.Exists(_fileHelper.SystoolJsonPath))
            {
                success = PopulateFromSystoolJson(_fileHelper.SystoolJsonPath);
            }
            else
            {
                success = PopulateFromSystoolDatabase(_fileHelper.SystoolDatabasePath);
            }
            if (IonDevice.ToLower() == "ion2")
            {
                TrackingConfig.PopulateLocalConfig();
            }
            return success && PopulateFromJson();
        }

        /// <summary>
        /// The caller has already checked that the file exists, so the else branch is reached only
        /// if it vanishes in between. Errors reading or deserializing the file are not caught here
        /// and reach the caller of Populate. Fields are copied one to one, with Interface feeding
        /// TrackingDevice and IonOffset feeding CenterlineOffset.
        /// </summary>
        private bool PopulateFromSystoolJson(string path)
        {
            bool success;
            if (File.Exists(path))
            {
                Systool3SavedData data = JsonConvert.DeserializeObject<Systool3SavedData>(File.ReadAllText(path));
                SimID = data.SimID;
                TrackingConfig.SimModel = data.SimModel;
                TrackingDevice = data.Interface;
                TrackingConfig.FrameSpacing = data.FrameSpacing;
                TrackingConfig.imageWidth = data.ImageWidth;
                TrackingConfig.imageHeight = data.ImageHeight;
                IonDevice = data.IonVersion;
                IonPuttingMode = ParseIonPuttingMode(data.PuttingState);
                // As in the database branch, the putting distance applies in Short mode only.
                if (IonPuttingMode == IonPuttingModeType.Short)
                {
                    IonPuttingAutoDistance = data.PuttingAmount;
                }
                TrackingConfig.TeeToScreen = data.TeeToScreen;
                TrackingConfig.IonEnabled = data.IonEnabled;
                TrackingConfig.CenterlineOffset = data.IonOffset;
                TrackingConfig.SwingCatalystEnabled = data.CataEnabled;
                TrackingConfig.SwingCatalystPromptOnStart = data.CataCheckerEnabled;
                TrackingConfig.TrackingWidth = data.TrackingWidth;
                TrackingConfig.TrackingHeight = data.TrackingHeight;
                success = true;
            }
            else
            {
                _logger.LogError("Failed to sync settings from the systool database because the database file is missing. Path specified: {DatabasePath}", _fileHelper.SystoolDatabasePath);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Reads the setup tool's save database in a fixed order. Row 1 of SaveRefSheet names the
        /// current sim, tracking and Ion saves, and the licenses table gives SimID. Each nonzero
        /// save ID then selects one row from save_sim, save_tracking and save_ion. Finally,
        /// simDB.db beside the file supplies frame size and insets for the sim model and version
        /// found earlier. A missing value or any exception makes the result false, but values read
        /// before that point stay applied.
        /// </summary>
        private bool PopulateFromSystoolDatabase(string path)
        {
            try
            {
                List<string> missingValues = new List<string>();
                bool success;
                if (File.Exists(path))
                {
                    // Known starting values, so a skipped table leaves empty or zero settings
                    // rather than ones from an earlier load; putting starts Off with distance 0.
                    int simSaveId = 0;
                    string simVersion = "";
                    int trackingSaveId = 0;
                    TrackingDevice = "";
                    int ionSaveId = 0;
                    IonDevice = "";
                    IonPuttingMode = ParseIonPuttingMode("off");
                    IonPuttingAutoDistance = 0d;
                    SimID = 0;
                    // One instance serves every query on this file; each read is followed by
                    // CloseDB because the next ReadExe opens a fresh connection in the same field.
                    SystoolSql saveDb = new SystoolSql(path);

                    string refQuery = "SELECT ID_CurrentSimSave, ID_CurrentTracksSave, ID_CurrentIonSave FROM SaveRefSheet WHERE ID=1";
                    SQLiteDataReader refReader = saveDb.ReadExe(refQuery);
                    if (refReader != null)
                    {
                        while (refReader.Read())
                        {
                            object simSave = refReader["ID_CurrentSimSave"];
                            object tracksSave = refReader["ID_CurrentTracksSave"];
                            object ionSave = refReader["ID_CurrentIonSave"];
                            // SQLite integers come back boxed as long, hence convertFromLong. A
                            // DBNull column has empty text, so it is recorded as missing and
                            // yields 0, and a 0 ID skips the matching table below.
                            simSaveId = ExtractValueInt(simSave, "ID_CurrentSimSave", missingValues, true);
                            trackingSaveId = ExtractValueInt(tracksSave, "ID_CurrentTrackSave", missingValues, true);
                            ionSaveId = ExtractValueInt(ionSave, "ID_CurrentIonSave", missingValues, true);
                        }
                        saveDb.CloseDB();
                    }

                    string licenseQuery = "SELECT Value FROM licenses WHERE ID=6";
                    SQLiteDataReader licenseReader = saveDb.ReadExe(licenseQuery);
                    if (licenseReader != null)
                    {
                        while (licenseReader.Read())
                        {
                            object value = licenseReader["Value"];
                            // Here the column must hold text, which int.Parse reads, e.g. "42"
                            // gives SimID 42; a non-text value fails the cast and ends the load in
                            // the outer catch.
                            SimID = ExtractValueInt(value, "Value - licenses", missingValues, false);
                        }
                        saveDb.CloseDB();
                    }

                    if (simSaveId != 0)
                    {
                        string simQuery = "SELECT VersPos, ModelPos, SizePos FROM save_sim WHERE ID=" + simSaveId.ToString();
                        SQLiteDataReader simReader = saveDb.ReadExe(simQuery);
                        if (simReader != null)
                        {
                            while (simReader.Read())
                            {
                                object versPos = simReader["VersPos"];
                                object modelPos = simReader["ModelPos"];
                                object sizePos = simReader["SizePos"];
                                // The (string) casts require text columns; a DBNull fails the cast
                                // and ends the load through the outer catch.
                                string model = ExtractValue((string)modelPos, "ModelPos - save_sim", missingValues);
                                string size = ExtractValue((string)sizePos, "SizePos - save_sim", missingValues);
                                // A size of "n/a" in any casing means no suffix; otherwise model
                                // "A" and size "B" give SimModel "A-B", and an empty size leaves
                                // just "A".
                                if (size.ToLower() == "n/a")
                                {
                                    size = "";
                                }
                                TrackingConfig.SimModel = model;
                                if (size.Length > 0)
                                {
                                    TrackingConfig.SimModel = TrackingConfig.SimModel + "-" + size;
                                }
                                // Kept for the simDB lookup at the end; it stays empty if this
                                // save is skipped.
                                simVersion = ExtractValue((string)versPos, "VersPos - save_sim", missingValues);
                            }
                        }
                        saveDb.CloseDB();
                    }

                    if (trackingSaveId != 0)
                    {
                        string trackingQuery = "SELECT Interface, FrameSpacing, ImageWidth, ImageHeight FROM save_tracking WHERE ID=" + trackingSaveId.ToString();
                        SQLiteDataReader trackingReader = saveDb.ReadExe(trackingQuery);
                        if (trackingReader != null)
                        {
                            while (trackingReader.Read())
                            {
                                object trackingInterface = trackingReader["Interface"];
                                object frameSpacing = trackingReader["FrameSpacing"];
                                object imageWidth = trackingReader["ImageWidth"];
                                object imageHeight = trackingReader["ImageHeight"];
                                TrackingDevice = ExtractValue((string)trackingInterface, "Iterface - save_tracking", missingValues);
                                // These numeric columns are stored as text, hence useAsString
                                // true, e.g. "0.5" parses to 0.5.
                                TrackingConfig.FrameSpacing = ExtractValueDouble((string)frameSpacing, "FrameSpacing - save_tracking", missingValues, true);
                                TrackingConfig.imageWidth = ExtractValueDouble((string)imageWidth, "ImageWidth - save_tracking", missingValues, true);
                                TrackingConfig.imageHeight = ExtractValueDouble((string)imageHeight, "ImageHeight - save_tracking", missingValues, true);
                            }
                        }
                        saveDb.CloseDB();
                    }

                    if (ionSaveId != 0)
                    {
                        string ionQuery = "SELECT IonVersion, PuttingState, PuttingAmount, TeeToScreen, IonEnabled, IonOffset, CataEnabled, CataCheckerEnabled FROM save_ion WHERE ID=" + ionSaveId.ToString();
                        SQLiteDataReader ionReader = saveDb.ReadExe(ionQuery);
                        if (ionReader != null)
                        {
                            while (ionReader.Read())
                            {
                                object ionVersion = ionReader["IonVersion"];
                                object puttingState = ionReader["PuttingState"];
                                object puttingAmount = ionReader["PuttingAmount"];
                                object teeToScreen = ionReader["TeeToScreen"];
                                object ionEnabled = ionReader["IonEnabled"];
                                object ionOffset = ionReader["IonOffset"];
                                object cataEnabled = ionReader["CataEnabled"];
                                object cataCheckerEnabled = ionReader["CataCheckerEnabled"];
                                IonDevice = ExtractValue((string)ionVersion, "IonVersion - save_ion", missingValues);
                                IonPuttingMode = ParseIonPuttingMode(ExtractValue((string)puttingState, "PuttingState - save_ion", missingValues));
                                // As in the JSON loader, the distance is read only in Short mode;
                                // in other modes it stays at the 0 set above and PuttingAmount is
                                // never checked for being missing.
                                if (IonPuttingMode == IonPuttingModeType.Short)
                                {
                                    IonPuttingAutoDistance = ExtractValueDouble((string)puttingAmount, "PuttingAmount - save_ion", missingValues, true);
                                }
                                TrackingConfig.TeeToScreen = ExtractValueDouble((string)teeToScreen, "TeeToScreen - save_ion", missingValues, true);
                                // Boolean columns are text parsed by bool.Parse; anything other
                                // than true or false in some casing throws and ends the load.
                                TrackingConfig.IonEnabled = ExtractValueBool((string)ionEnabled, "IonEnabled - save_ion", missingValues);
                                TrackingConfig.CenterlineOffset = ExtractValueDouble((string)ionOffset, "IonOffset - save_ion", missingValues, true);
                                TrackingConfig.SwingCatalystEnabled = ExtractValueBool((string)cataEnabled, "CataEnabled - save_ion", missingValues);
                                TrackingConfig.SwingCatalystPromptOnStart = ExtractValueBool((string)cataCheckerEnabled, "CataCheckerEnabled - save_ion", missingValues);
                            }
                        }
                        saveDb.CloseDB();
                    }

                    // simDB.db must sit in the same folder as the save database; if it does not
                    // exist, SystoolSql keeps its built-in default path instead.
                    SystoolSql simDb = new SystoolSql(Path.Combine(Path.GetDirectoryName(path), "simDB.db"));
                    // The model is bound wrapped in %, so LIKE finds it anywhere in
                    // SimDescription, e.g. "A-B" matches "X A-B Y". If no sim save was read, the
                    // search uses TrackingConfig's current SimModel and an empty version.
                    string versionQuery = "SELECT FrameWidth, FrameHeight, WallIn, FloorIn FROM SimulatorVersionData WHERE SimDescription LIKE @simModel AND Version=@version";
                    SQLiteDataReader versionReader = simDb.ReadExe(versionQuery,
                        new SQLiteParameter("@simModel", "%" + TrackingConfig.SimModel + "%"),
                        new SQLiteParameter("@version", simVersion));
                    if (versionReader != null)
                    {
                        // When several rows match, each overwrites the last, so the final row read
                        // decides the tracking size.
                        while (versionReader.Read())
                        {
                            object frameWidth = versionReader["FrameWidth"];
                            object frameHeight = versionReader["FrameHeight"];
                            object wallIn = versionReader["WallIn"];
                            object floorIn = versionReader["FloorIn"];
                            // Frame sizes arrive as stored doubles and are unboxed directly, while
                            // the insets are integers read as long.
                            TrackingConfig.TrackingWidth = ExtractValueDouble(frameWidth, "FrameWidth - SimulatorVersionData(simDB)", missingValues, false);
                            TrackingConfig.TrackingHeight = ExtractValueDouble(frameHeight, "FrameHeight - SimulatorVersionData(simDB)", missingValues, false);
                            int wallInset = ExtractValueInt(wallIn, "WallIn - SimulatorVersionData(simDB)", missingValues, true);
                            int floorInset = ExtractValueInt(floorIn, "FloorIn - SimulatorVersionData(simDB)", missingValues, true);
                            // Tracking size is the frame size less the insets, e.g. a frame width
                            // of 200 with a wall inset of 10 gives 190.
                            TrackingConfig.TrackingWidth -= wallInset;
                            TrackingConfig.TrackingHeight -= floorInset;
                        }
                    }
                    simDb.CloseDB();
                    success = true;
                }
                else
                {
                    _logger.LogError("The systool database was not found at the provided path ({DatabasePath})", path);
                    success = false;
                }
                // Missing values turn an otherwise finished load into failure; nothing already
                // copied is rolled back.
                if (missingValues.Count > 0)
                {
                    _logger.LogError("The values: {MissingValues} are missing from Systool3 database", missingValues);
                    success = false;
                }
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while populating configuration from the systool database. Details: {@Exception}", ex.GetType(), ex);
                return false;
            }
        }

        /// <summary>
        /// Equivalent to assigning SportTargetType, ini read included.
        /// </summary>
        public void ConvertGameType(GameType type)
        {
            SportTargetType = type;
        }

        /// <summary>
        /// Null returns null and empty returns the empty string; both are recorded under title in
        /// missingValues, which the database loader treats as failure.
        /// </summary>
        private static string ExtractValue(string val, string title, List<string> missingValues)
        {
            if (val != null)
            {
                if (val.Length > 0)
                {
                    return val;
                }
                missingValues.Add(title);
                return "";
            }
            missingValues.Add(title);
            return null;
        }

        /// <summary>
        /// Emptiness is tested on ToString, so DBNull counts as missing and yields 0. useAsString
        /// chooses between parsing text and unboxing a stored double, and a mismatch with the real
        /// column type throws InvalidCastException.
        /// </summary>
        private static double ExtractValueDouble(object val, string title, List<string> missingValues, bool useAsString = true)
        {
            if (val != null)
            {
                if (val.ToString().Length > 0)
                {
                    if (!useAsString)
                    {
                        return (double)val;
                    }
                    return double.Parse((string)val);
                }
                missingValues.Add(title);
                return 0d;
            }
            missingValues.Add(title);
            return 0d;
        }

        /// <summary>
        /// convertFromLong unboxes a long and narrows it with Convert.ToInt32, which throws
        /// OverflowException outside int range; otherwise the value must be text for int.Parse.
        /// DBNull and empty values are recorded as missing and give 0.
        /// </summary>
        private static int ExtractValueInt(object val, string title, List<string> missingValues, bool convertFromLong)
        {
            if (val != null)
            {
                if (val.ToString().Length > 0)
                {
                    if (!convertFromLong)
                    {
                        return int.Parse((string)val);
                    }
                    return Convert.ToInt32((long)val);
                }
                missingValues.Add(title);
                return 0;
            }
            missingValues.Add(title);
            return 0;
        }

        /// <summary>
        /// bool.Parse accepts true or false in any casing, and other text such as "1" throws
        /// FormatException. Null and empty are recorded as missing and give false.
        /// </summary>
        private static bool ExtractValueBool(string val, string title, List<string> missingValues)
        {
            if (val != null)
            {
                if (val.Length > 0)
                {
                    return bool.Parse(val);
                }
                missingValues.Add(title);
                return false;
            }
            missingValues.Add(title);
            return false;
        }

        /// <summary>
        /// Serializes every public property of this object, TrackingConfig included, so the
        /// generated file holds more keys than SaveToJson writes; PopulateFromJson reads only its
        /// ten known keys and ignores the rest.
        /// </summary>
        private void GenerateDefaultSettingsFile(string path)
        {
            string json = JsonConvert.SerializeObject(this);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Case-insensitive, so "All" and "SHORT" are recognised, and any other text, e.g. "off",
        /// gives Off; a null mode throws on ToLower.
        /// </summary>
        private static IonPuttingModeType ParseIonPuttingMode(string mode)
        {
            IonPuttingModeType result = IonPuttingModeType.Off;
            switch (mode.ToLower())
            {
                case "all":
                    result = IonPuttingModeType.All;
                    break;
                case "short":
                    result = IonPuttingModeType.Short;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Three independent switches pick the linescan sport, the game folder for the ini, and a
        /// fallback ball size. Any type not listed, Golf included, uses folder "Showdown" and size
        /// 1.7, while Golf keeps its own linescan sport.
        /// </summary>
        private void AssignGameType(GameType type)
        {
            LinescanWrapper.SPORTS sport;
            switch (type)
            {
                case GameType.Baseball:
                    sport = LinescanWrapper.SPORTS.SPORT_BASEBALL;
                    break;
                case GameType.Basketball:
                    sport = LinescanWrapper.SPORTS.SPORT_BASKETBALL;
                    break;
                case GameType.Football:
                case GameType.Rugby:
                    sport = LinescanWrapper.SPORTS.SPORT_FOOTBALL;
                    break;
                case GameType.Golf:
                    sport = LinescanWrapper.SPORTS.SPORT_GOLF;
                    break;
                case GameType.Hockey:
                case GameType.Lacrosse:
                    sport = LinescanWrapper.SPORTS.SPORT_HOCKEY;
                    break;
                case GameType.Soccer:
                    sport = LinescanWrapper.SPORTS.SPORT_SOCCER;
                    break;
                // Bocce, Carniville, Cricket, Zombie and any unlisted type share SPORT_OTHER.
                default:
                    sport = LinescanWrapper.SPORTS.SPORT_OTHER;
                    break;
            }
            LinescanSportType = sport;

            string gameName;
            switch (type)
            {
                case GameType.Baseball:
                    gameName = "Baseball";
                    break;
                case GameType.Basketball:
                    gameName = "Basketball";
                    break;
                case GameType.Bocce:
                    gameName = "Bocce";
                    break;
                case GameType.Carniville:
                    gameName = "Carniville";
                    break;
                case GameType.Cricket:
                    gameName = "Cricket";
                    break;
                case GameType.Football:
                    // Football's folder is "FGK", not its type name.
                    gameName = "FGK";
                    break;
                case GameType.Hockey:
                    gameName = "Hockey";
                    break;
                case GameType.Lacrosse:
                    gameName = "Lacrosse";
                    break;
                case GameType.Rugby:
                    gameName = "Rugby";
                    break;
                case GameType.Soccer:
                    gameName = "Soccer";
                    break;
                case GameType.Zombie:
                    gameName = "Zombie";
                    break;
                default:
                    gameName = "Showdown";
                    break;
            }

            float defaultBallSize;
            switch (type)
            {
                case GameType.Baseball:
                case GameType.Cricket:
                case GameType.Hockey:
                case GameType.Lacrosse:
                    defaultBallSize = 3f;
                    break;
                case GameType.Basketball:
                    defaultBallSize = 10f;
                    break;
                case GameType.Bocce:
                case GameType.Carniville:
                case GameType.Zombie:
                    defaultBallSize = 7f;
                    break;
                case GameType.Football:
                    defaultBallSize = 11f;
                    break;
                case GameType.Rugby:
                    defaultBallSize = 11.5f;
                    break;
                case GameType.Soccer:
                    defaultBallSize = 9.5f;
                    break;
                default:
                    defaultBallSize = 1.7f;
                    break;
            }

            // The leading separator roots the path at the current drive, e.g.
            // \TORBENIA-Sports\Soccer\game.ini on Windows.
            string iniPath = Path.Combine(Path.DirectorySeparatorChar.ToString(), "TORBENIA-Sports", gameName, "game.ini");
            float iniBallSize = FileHelper.GetBallSizeFromGameIni(iniPath);
            BallSizeTarget = iniBallSize;
            // An ini size of exactly 0 falls back to the built-in size, e.g. 9.5 for Soccer; any
            // other ini value wins.
            if (iniBallSize == 0f)
            {
                BallSizeTarget = defaultBallSize;
            }
        }
    }
}
