/*
 * Plain data holder with one property per saved setup field and no behaviour of its own; once
 * Json.NET fills it from the save file, its values are copied onto the settings object and the
 * shared tracking configuration.
 */
namespace TortaNex.Config
{
    /// <summary>
    /// Shape of the setup tool's JSON save file, deserialized by
    /// TortaNexSettings.PopulateFromSystoolJson.
    /// </summary>
    public class Systool3SavedData
    {
        public int SimID { get; set; }

        public string SimModel { get; set; }

        public string Interface { get; set; }

        public double FrameSpacing { get; set; }

        public double ImageWidth { get; set; }

        public double ImageHeight { get; set; }

        public string IonVersion { get; set; }

        public string PuttingState { get; set; }

        public double PuttingAmount { get; set; }

        public double TeeToScreen { get; set; }

        public bool IonEnabled { get; set; }

        public double IonOffset { get; set; }

        public bool CataEnabled { get; set; }

        public bool CataCheckerEnabled { get; set; }

        public double TrackingWidth { get; set; }

        public double TrackingHeight { get; set; }

        public float BallSizeOther { get; set; }

        /// <summary>
        /// Initializers act as defaults for keys absent from the save file, since deserialization
        /// only overwrites the properties it finds; BallSizeOther has no initializer and stays 0.
        /// </summary>
        public float BallSizeHockey { get; set; } = 3f;

        public float BallSizeBaseball { get; set; } = 3f;

        public float BallSizeGolf { get; set; } = 1.7f;

        public float BallSizeFootball { get; set; } = 11f;

        public float BallSizeBasketball { get; set; } = 10f;

        public float BallSizeSoccer { get; set; } = 9.5f;
    }
}
