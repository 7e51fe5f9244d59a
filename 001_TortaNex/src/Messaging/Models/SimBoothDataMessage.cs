/*
 * Booth description sent with the "boothData" tag, filled from the tracking configuration and the
 * program settings.
 */
using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class SimBoothDataMessage
    {
        /// <summary>
        /// Has no setter, so the tag cannot be reassigned.
        /// </summary>
        public string Type { get; } = "boothData";
        public int SimID { get; set; }
        public string SimModel { get; set; }
        public string TrackingDevice { get; set; }
        public string TrackingVersion { get; set; }
        public double FrameSpacing { get; set; }
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
        public bool SwingCatalystEnabled { get; set; }
        public bool SwingCatalystPromptOnStart { get; set; }
        public double TrackingWidth { get; set; }
        public double TrackingHeight { get; set; }
        public double TeeToScreen { get; set; }
        public double CenterlineOffset { get; set; }
        public bool IonEnabled { get; set; }
        public bool DualIon { get; set; }
        public SimBoothDataMessage() { }

        /// <summary>
        /// Gives the same result as the empty constructor followed by Populate.
        /// </summary>
        public SimBoothDataMessage(TrackingConfiguration tc, TortaNexSettings ims)
        {
            Populate(tc, ims);
        }

        /// <summary>
        /// Takes SimID, TrackingDevice and DualIon from ims and every other settable field from tc.
        /// A null argument throws NullReferenceException on its first read. Calling it again
        /// overwrites all fields, since each one is assigned every time.
        /// </summary>
        public void Populate(TrackingConfiguration tc, TortaNexSettings ims)
        {
            SimID = ims.SimID;
            SimModel = tc.SimModel;
            TrackingDevice = ims.TrackingDevice;
            TrackingVersion = tc.TrackingVersion;
            FrameSpacing = tc.FrameSpacing;
            ImageWidth = tc.ImageWidth;
            ImageHeight = tc.ImageHeight;
            SwingCatalystEnabled = tc.SwingCatalystEnabled;
            SwingCatalystPromptOnStart = tc.SwingCatalystPromptOnStart;
            TrackingWidth = tc.TrackingWidth;
            TrackingHeight = tc.TrackingHeight;
            TeeToScreen = tc.TeeToScreen;
            CenterlineOffset = tc.CenterlineOffset;
            IonEnabled = tc.IonEnabled;
            DualIon = ims.DualIon;
        }
    }
}
