/*
 * Holds the tracking geometry, sim model and device flags that TortaNexSettings fills from the
 * setup tool. It also holds the CamMaster library name, read from a local ini for ion2 setups. The
 * loaders write image size into the public fields, and consumers read it through the properties,
 * where height is scaled at each read.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TortaNex.Config
{
    public class TrackingConfiguration
    {
        private readonly ILogger _logger;

        public double imageWidth;
        public double imageHeight;

        public double FrameSpacing { get; set; }

        public double ImageWidth
        {
            get
            {
                return imageWidth;
            }
        }

        public double ImageHeight
        {
            get
            {
                // Scaled at every read by MathHelper's current offset, so it changes once
                // SetFudgeOffset runs; e.g. a stored 1080 with offset 1.05 reads as 1134, while
                // the field keeps 1080.
                return imageHeight * MathHelper.GetFudgeOffset();
            }
        }

        public bool SwingCatalystEnabled { get; set; }

        public bool SwingCatalystPromptOnStart { get; set; }

        public double TrackingWidth { get; set; }

        public double TrackingHeight { get; set; }

        public double TeeToScreen { get; set; }

        public double CenterlineOffset { get; set; }

        public bool IonEnabled { get; set; }

        public string SimModel { get; set; } = "PLACEHOLDER";

        public string TrackingVersion { get; set; } = "NONE";

        public string CamMaster { get; set; } = "Not used";

        public TrackingConfiguration(ILogger<TrackingConfiguration> logger)
        {
            _logger = logger;
        }

        public static void SetLiteMode()
        {
        }

        /// <summary>
        /// If the ini is missing or the lookup fails, CamMaster keeps its previous value, "Not
        /// used" by default, and only a log entry is written.
        /// </summary>
        public void PopulateLocalConfig()
        {
            IniFile localConfig = FSIni.LocalConfig;
            if (localConfig != null)
            {
                string section = "TORBENIACamMaster";
                try
                {
                    CamMaster = localConfig.GetValue(section, "dllname");
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while retrieving the CamMaster dll name. Details: {@Exception}", ex.GetType(), ex);
                }
            }
            else
            {
                _logger.LogWarning("The ini file provided to populate the locale config was not found");
            }
        }
    }
}
