using System;

namespace TortaNex.Handlers
{
    /// <summary>
    /// This machine's hardware facts, as the cloud dashboard records them for the sim.
    /// </summary>
    public class HardwareHelper
    {
        public int SimID { get; set; }

        public string MachineName { get; } = Environment.MachineName;

        public string OperatingSystem { get; } = Environment.OSVersion.ToString();

        public int ProcessorCount { get; } = Environment.ProcessorCount;

        public bool Is64BitOperatingSystem { get; } = Environment.Is64BitOperatingSystem;
    }
}
