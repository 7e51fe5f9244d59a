/*
 * Keeps camera and tracking libraries and settings files in the working directory in step with
 * their copies under shared program data and the fixed Ion library folders, and reports library
 * versions. The constructor captures the working directory once, resolves the save-file paths,
 * copies the tracking files and then renames legacy-named controller files, so these side effects
 * happen on every construction. Each copy method builds a list of source paths for ImportFiles,
 * which passes each one to ImportOneFile. ImportOneFile skips missing sources and decides whether
 * to replace an existing destination.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TortaNex.Config;
using TortaNex.Handlers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
namespace TortaNex;
// ReSharper disable once InconsistentNaming
public class FileHelper
{
    private static readonly string ProgDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EltaZa", "Sim Settings") + Path.DirectorySeparatorChar;
    public static string JsonConfigPath => ProgDataPath + "imsettings.json";
    public string SystoolDatabasePath { get; private set; }
    public string SystoolJsonPath { get; private set; }
    /// <summary>
    /// Combining a lone separator with the folder names gives a rooted path without a drive, such
    /// as \TORBENIA\Ion2.5\Lib\ on Windows, which resolves against the current drive.
    /// </summary>
    private readonly string _ion25SourcePath = Path.Combine(Path.DirectorySeparatorChar.ToString(), "TORBENIA", "Ion2.5", "Lib") + Path.DirectorySeparatorChar;
    private readonly string _ion3SourcePath = Path.Combine(Path.DirectorySeparatorChar.ToString(), "TORBENIA", "Ion3", "Lib") + Path.DirectorySeparatorChar;
    private readonly string _minimumIon3Version = "0.1.0.367";
    //BEWARE: CurrentDirectory changes are a dangerous thing. Grab it once and then refer to this
    private readonly string _curDirectory;
    private readonly ILogger _logger;
    public FileHelper(ILogger<FileHelper> logger)
    {
        _logger = logger;

        _curDirectory = Directory.GetCurrentDirectory() ?? string.Empty;

        SystoolDatabasePath = ProgDataPath + "saveDB.db";
        // Set before FileDump runs; it is an empty string when neither save file exists.
        SystoolJsonPath = GetSystoolFSToolboxJsonPath();
        
        // Files are copied into _curDirectory first, and only afterwards are legacy controller
        // names in that folder normalised.
        FileDump();

        VerifyIon3CamControllerNaming();
    }

    private static string GetSystoolFSToolboxJsonPath()
    {
        // The newer save-file name takes precedence; the older name is used only when the newer
        // file is absent.
        var newFormatSavesPath = ProgDataPath + "fsToolBoxSavedData.json";
        if (File.Exists(newFormatSavesPath)) return newFormatSavesPath;

        var outdatedFormatSavesPath = ProgDataPath + "systool-save.json";
        return File.Exists(outdatedFormatSavesPath) ? outdatedFormatSavesPath : "";
    }

    public static bool ValidateIon3SimModeAvailable()
    {
        var ionRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EltaZa", "Ion") + Path.DirectorySeparatorChar;
        var spinnakerSimFolder = ionRootFolder + "Simulation_Spinnaker";
        var uEyeSimFolder = ionRootFolder + "Simulation_uEye";

        // Sim mode counts as available only when both simulation folders exist; one missing folder
        // is enough to return false.
        bool folderCheck = true;
        if (!Directory.Exists(spinnakerSimFolder))
        {
            folderCheck = false;
        }
        if (!Directory.Exists(uEyeSimFolder))
        {
            folderCheck = false;
        }

        return folderCheck;
    }

    public SoftwareVersionCheckData GetVersionInfo(int product)
    {
        var versionInfo = new SoftwareVersionCheckData();
        var pathToUse = "";

        // Only product 1 is recognised, and it reads the Ion3 library even though the label names
        // both versions. For any other number pathToUse stays empty, File.Exists fails, and
        // CurrentVersion becomes "Missing" while Product and MinimumVersion are left as
        // constructed.
        if (product == 1)
        {
            versionInfo.Product = "Ion2.5/3";
            versionInfo.MinimumVersion = _minimumIon3Version;
            pathToUse = _ion3SourcePath + "TorbeniaIonCamController.dll";
        }

        if (File.Exists(pathToUse))
        {
            var ver = FileVersionInfo.GetVersionInfo(pathToUse);
            versionInfo.CurrentVersion = $"{ver.FileMajorPart}.{ver.FileMinorPart}.{ver.FileBuildPart}.{ver.FilePrivatePart}";
        }
        else
        {
            versionInfo.CurrentVersion = "Missing";
        }

        return versionInfo;
    }

    /// <summary>
    /// To make things generic, pass in the "filename" of the dll. This will handle which one we get.
    /// </summary>
    /// <remarks>
    /// As we transition from Ion slowly, we have to check and determine where the code file should exist and copy things
    /// </remarks>
    /// <param name="camTarget"></param>
    /// <param name="trackingConfiguration"></param>
    public void CopyFilesRoundTwo(string camTarget, TrackingConfiguration trackingConfiguration)
    {
        // Matching is case-insensitive, so "ION3" selects the Ion3 copy; an unrecognised target
        // copies nothing.
        switch (camTarget.ToLower())
        {
            case "ion2":
                CopyIon2Files(trackingConfiguration);
                break;
            case "ion2.5":
                CopyIon25Files();
                break;
            case "ion3":
                CopyIon3Files();
                break;
        }
    }

    public bool ValidateIon3MinimumVersion(string ionDevice)
    {
        var valid = false;
        // Any device name containing "2.5" reads the Ion2.5 library and every other name reads the
        // Ion3 one; both are held to the same minimum.
        var pathToUse = ionDevice.Contains("2.5") ? _ion25SourcePath + "TorbeniaIonCamController.dll" : _ion3SourcePath + "TorbeniaIonCamController.dll";

        if (File.Exists(pathToUse))
        {
            var ver = FileVersionInfo.GetVersionInfo(pathToUse);
            // new Version throws if the file has no parseable version resource, and that exception
            // is not caught here.
            var currentVersion = new Version(ver.FileVersion);
            var minimumVersion = new Version(_minimumIon3Version);

            // A library at exactly the minimum version is valid.
            valid = currentVersion >= minimumVersion;
            _logger.LogDebug($"{ionDevice} Version: {currentVersion}. Required minimum version: {minimumVersion}");
        }
        else
        {
            _logger.LogDebug(ionDevice + " file does not exist. Target path: " + pathToUse);
        }

        return valid;
    }

    private void FileDump()
    {
        CopyTrackingFiles();
    }

    private void CopyTrackingFiles()
    {
        // Sources come from the bundled Resources\Defaults folder and from program data. Each is
        // copied into _curDirectory under its bare file name, so both INI files land in the
        // working directory.
        var defaultFolder = Path.Combine(_curDirectory, "Resources", "Defaults");
        var tracksFolder = Path.Combine(ProgDataPath, "Tracks");
        var files = new[]
        {
            Path.Combine(defaultFolder, "torbenia_track_master.dll"),
            Path.Combine(tracksFolder, "valnolor.dll"),
            Path.Combine(ProgDataPath, "Ion_vDLL", "local_torbenia_config.ini"),
            Path.Combine(ProgDataPath, "torbenia_sim_settings.ini")
        };

        ImportFiles(files, true);
    }

    public void CopyIon2Files(TrackingConfiguration trackingConfiguration)
    {
        var defaultCamMaster = Path.Combine(_curDirectory, "Resources", "Defaults", "torbenia_cam_master.dll");
        var localCamMaster = Path.Combine(ProgDataPath, "Ion_vDLL");
        
        // The configured CamMaster names a file in Ion_vDLL and follows the bundled default in the
        // list. If both share a name, the configured one is copied second with overwrite forced,
        // so it is the one that remains.
        localCamMaster = Path.Combine(localCamMaster, trackingConfiguration.CamMaster);

        var ion2FilePrefix = Path.Combine(ProgDataPath, "Ion");
        // Each Ion2 file name is this prefix plus a suffix, e.g.
        // ...\Ion\torbenia_ion2_settings.ini; ImportOneFile skips any that are missing.
        ion2FilePrefix = Path.Combine(ion2FilePrefix, "torbenia_ion2_");
        var files = new[]
        {
            defaultCamMaster,
            localCamMaster,
            ion2FilePrefix + "cam_parameters.ini",
            ion2FilePrefix + "settings.ini",
            ion2FilePrefix + "template_left.jpg",
            ion2FilePrefix + "template_middle.jpg",
            ion2FilePrefix + "template_right.jpg",
        };

        ImportFiles(files, true);
    }

    public void CopyIon25Files()
    {
        // Directory.GetFiles throws if the library folder does not exist, and that exception
        // reaches the caller rather than ImportOneFile's handlers.
        var sourceFiles = Directory.GetFiles(_ion25SourcePath, "*.dll");
        var log4netFiles = Directory.GetFiles(_ion25SourcePath, "*.log4net");
        ImportFiles(sourceFiles, true);
        ImportFiles(log4netFiles, true);
    }

    public void CopyIon3Files()
    {
        var sourceFiles = Directory.GetFiles(_ion3SourcePath, "*.dll");
        var log4netFiles = Directory.GetFiles(_ion3SourcePath, "*.log4net");
        ImportFiles(sourceFiles, true);
        ImportFiles(log4netFiles, true);
    }

    public void VerifyIon3CamControllerNaming()
    {
        var legacyFileName = @"TorbeniaIonCamController-";
        var legacyGlobalFileName = @"TorbeniaIonCamGlobal-";
        // Each file in the working directory is checked against both legacy prefixes, matched
        // anywhere in its full path.
        var files = Directory.GetFiles(_curDirectory);
        for (int i = 0; i < files.Length; i++)
        {
            // this is to fix people installations of TORBENIA Touch without the IMInstaller run previously
            if (files[i].Contains(legacyFileName))
            {
                // For example, TorbeniaIonCamController-2.dll becomes
                // TorbeniaIonCamController.dll. An existing file of that name is deleted first
                // because File.Move without overwrite fails on an existing target. With several
                // legacy copies, each is moved in turn, so the last one processed remains.
                var newPath = Path.Combine(Path.GetDirectoryName(files[i]), "TorbeniaIonCamController.dll");
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                File.Move(files[i], newPath);
            }
            if (files[i].Contains(legacyGlobalFileName))
            {
                var newPath = Path.Combine(Path.GetDirectoryName(files[i]), "TorbeniaIonCamGlobal.dll");
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                File.Move(files[i], newPath);
            }
        }
    }

    public static string[] SplitStringOnNewLine(string source)
    {
        // "\r\n" is listed first so a Windows line break counts as one separator: "a\r\nb" gives
        // ["a","b"]. Empty entries are kept, so "a\n\nb" gives ["a","","b"].
        return source.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
    }

    /// <summary>
    /// Returns 0 when the file is missing or the value does not parse. A missing key returns the
    /// IniFile placeholder "999999", which parses and is returned as-is. The value has a dot
    /// decimal on any machine.
    /// </summary>
    public static float GetBallSizeFromGameIni(string path)
    {
        var ballWidth = 0.0f;
        if (File.Exists(path))
        {
            var gameIni = new IniFile(path);
            gameIni.FromLines();
            var ballSize = gameIni.GetValue("game", "ball size");
            // A key present with an empty value yields an empty string, which is skipped here and
            // leaves the result at 0.
            if (ballSize != null && ballSize.Length > 0)
            {
                try
                {
                    ballWidth = float.Parse(ballSize, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
        }

        return ballWidth;
    }

    private void ImportFiles(string[] sourceFiles, bool forceOverwrite)
    {
        _logger.LogTrace("ImportFiles called with the following args: [sourceFiles: {SourceFiles}, forceOverwrite: {ForceOverwrite}]", (object)sourceFiles, forceOverwrite);

        for (var i = 0; i < sourceFiles.Length; i++)
        {
            // Special case for global camera dll
            if (sourceFiles[i].Contains("TorbeniaIonCamGlobal"))
                ImportOneFile(sourceFiles[i], true);
            else
                ImportOneFile(sourceFiles[i], forceOverwrite);
        }
    }

    private void ImportOneFile(string source, bool forceOverwrite)
    {
        _logger.LogTrace("ImportOneFile called with the following args: [source: {Source}, forceOverwrite: {ForceOverwrite}]", source, forceOverwrite);

        try
        {
            if (File.Exists(source))
            {
                var copyFile = false;
                var overwrite = forceOverwrite;
                var justFileName = Path.GetFileName(source);
                var destination = Path.Combine(_curDirectory, justFileName);

                // An existing destination is replaced when overwrite is forced. Otherwise it is
                // replaced only when the source has a higher file version or, failing that, a
                // later UTC write time.
                if (File.Exists(destination))
                {
                    //Just overwrite everything EXCEPT all camera dlls
                    if (!forceOverwrite)
                    {
                        overwrite = CompareVersion(source, destination);
                        if (!overwrite)
                            overwrite = CompareModifiedDate(source, destination);
                    }

                    if (overwrite)
                    {
                        File.Delete(destination);
                        copyFile = true;
                    }
                }
                else
                {
                    copyFile = true;
                }

                if (copyFile)
                {
                    File.Copy(source, destination, overwrite);
                }
            }
        }
        catch (IOException exc)
        {
            // Copy failures are logged and not rethrown, so one failed file does not stop
            // ImportFiles from continuing with the rest.
            _logger.LogError("Error code \"7.336\": {Error}", JsonConvert.SerializeObject(exc));
        }
        catch (Exception exc)
        {
            _logger.LogError("FileHelper:ImportOneFile exception caught: {Exc}", JsonConvert.SerializeObject(exc));
        }
    }

    private bool CompareVersion(string newFilePath, string currentFilePath)
    {
        _logger.LogTrace("CompareVersion called with the following args: [newFilePath: {NewFilePath}, currentFilePath: {CurrentFilePath}]", newFilePath, currentFilePath);

        // Throws when either file lacks a parseable version resource; ImportOneFile's general
        // handler then logs it, and the destination, not yet deleted, stays as it was.
        var newDllVersion = new Version(FileVersionInfo.GetVersionInfo(newFilePath).FileVersion);
        var currentDllVersion = new Version(FileVersionInfo.GetVersionInfo(currentFilePath).FileVersion);

        // Strictly greater: equal versions return false, which sends ImportOneFile on to the
        // write-time check.
        var newFile = newDllVersion > currentDllVersion;

        return newFile;
    }

    private bool CompareModifiedDate(string potentialNew, string currentUsed)
    {
        _logger.LogTrace("CompareModifiedDate called with the following args: [potentialNew: {PotentialNew}, currentUsed: {CurrentUsed}]", potentialNew, currentUsed);

        var potFi = new FileInfo(potentialNew);
        var newDate = potFi.LastWriteTimeUtc;
        var curFi = new FileInfo(currentUsed);
        var currDate = curFi.LastWriteTimeUtc;
        // Also strictly greater, so identical timestamps leave the destination in place.
        var newFile = newDate > currDate;

        return newFile;
    }
}
