using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaNex.Tests
{
    /// <summary>
    /// The device stand-ins' input file (stubs/devices): what the user gives the devices.
    /// </summary>
    internal static class DeviceInput
    {
        public const string Path = "/tmp/tortanex-device.txt";
        private static int s_shot;
        private static Dictionary<string, double> s_values = new Dictionary<string, double>();

        public static void Clear()
        {
            s_values = new Dictionary<string, double> { ["shot"] = s_shot };
            Write();
        }

        public static void Set(string key, double value)
        {
            s_values[key] = value;
            Write();
        }

        /// <summary>
        /// Gives the devices a new shot with these values.
        /// </summary>
        public static void Shot(params (string Key, double Value)[] values)
        {
            foreach (var (key, value) in values)
            {
                s_values[key] = value;
            }
            s_values["shot"] = ++s_shot;
            Write();
        }

        public static string State(string key, string file = Path + ".state")
        {
            if (!File.Exists(file))
            {
                return null;
            }

            // The Ion3 stand-in runs in this process, where Mono keeps Windows' file sharing rules.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd().Split('\n').Select(l => l.Split('=')).Where(p => p[0] == key).Select(p => p[1].Trim()).LastOrDefault();
        }

        private static void Write()
        {
            using var writer = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
            // The shot number goes last: a device that reads the file while it is written sees the
            // new shot only with all its values.
            writer.Write(string.Join("\n", s_values.OrderBy(v => v.Key == "shot").Select(v => $"{v.Key}={v.Value}")));
        }
    }
}
