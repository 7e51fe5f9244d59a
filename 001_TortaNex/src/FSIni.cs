/*
 * Locates and loads two fixed INI files, and finds an Ion camera configuration file under the
 * shared program-data folder. SimSettings and LocalConfig each call PullFile. PullFile asks
 * FindTheIniFile for a path from a fixed list of candidate folders and parses the file into an
 * IniFile only if that path exists. The properties are expression-bodied, so every read searches
 * for and parses the file again. FindTheIniFile also creates any missing candidate folders as a
 * side effect.
 */
using System;
using System.IO;

namespace TortaNex
{
    internal class FSIni
    {
        public static IniFile? SimSettings => PullFile(TorbeniaSimSettings, "");
        public static IniFile? LocalConfig => PullFile(LocalTorbeniaConfig, "Ion_vDLL");
        public static string Ion3XmlConfig => FindIon3XmlFile();

        /// <summary>
        /// Ends with a separator so that FindIon3XmlFile can append "Ion" by plain string
        /// concatenation.
        /// </summary>
        private static readonly string ProgDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EltaZa") + Path.DirectorySeparatorChar;

        private static readonly string TorbeniaSimSettings = @"torbenia_sim_settings.ini";
        private static readonly string LocalTorbeniaConfig = @"local_torbenia_config.ini";

        private static IniFile? PullFile(string fileName, string subfolder)
        {
            try
            {
                var iniPath = FindTheIniFile(fileName, subfolder);
                var iniFile = new IniFile();
                // When nothing is found, FindTheIniFile returns a "Missing ..." or "Exception on
                // ..." text instead of a path, and this check turns both cases into a null result.
                if (File.Exists(iniPath))
                {
                    iniFile = new IniFile(iniPath);
                    iniFile.FromLines();
                }
                else
                {
                    Console.WriteLine("Unable to find ini -" + iniPath + "-");
                    return null;
                }
                return iniFile;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
                return null;
            }
        }

        private static string FindTheIniFile(string fileName, string subfolder)
        {
            try
            {
                // Only this fallback location uses the subfolder; the other candidates are looked
                // up by bare file name.
                var localSave = Path.Combine(ProgDataPath, "Sim Settings", subfolder, fileName);
                var defaults = Path.Combine(Directory.GetCurrentDirectory(), "Defaults", fileName);
                var local = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(localSave));
                Directory.CreateDirectory(Path.GetDirectoryName(defaults));
                Directory.CreateDirectory(Path.GetDirectoryName(local));

                // Candidates are tried in order: the bare name (resolved against the current
                // directory), the current directory, the program-data subfolder, then Defaults;
                // the first one that exists wins.
                if (File.Exists(fileName))
                {
                    return fileName;
                }

                if (File.Exists(local))
                {
                    return local;
                }

                if (File.Exists(localSave))
                {
                    return localSave;
                }

                if (File.Exists(defaults))
                {
                    return defaults;
                }

                return "Missing " + fileName;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
                return "Exception on " + fileName;
            }
        }
        private static string FindIon3XmlFile()
        {
            var ionConfigPath = "";
            var ionProgDataPath = ProgDataPath + "Ion";
            Directory.CreateDirectory(ionProgDataPath);
            var files = Directory.GetFiles(ionProgDataPath);
            foreach (var file in files)
            {
                // Will catch both native calc and LGC version of ion3 xml file
                if (!file.Contains("TorbeniaIonCamera") || !file.Contains(".cfg")) continue;
                ionConfigPath = file;
            }

            return ionConfigPath;
        }
    }
}
