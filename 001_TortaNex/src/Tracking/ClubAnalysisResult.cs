/*
 * Club and putt measurements from one analysed swing.
 */
using System.Runtime.InteropServices;

namespace TortaNex.Tracking
{
    /// <summary>
    /// Sequential layout fixes the field order in memory, so reordering or inserting fields changes
    /// the layout that any unmanaged reader sees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ClubAnalysisResult
    {
        public double ClubFacePreImpactAngleDeg;

        public double ClubFacePostImpactAngleDeg;

        public double ClubHeadSpeedKPH;

        public double ClubHeadSpeedMPH;

        public double ClubPathAngleDeg;

        public double BackSpinRPM;

        public double SideSpinRPM;

        public double MeasurementTimeMS;

        /// <summary>
        ///     Putting Ball Direction Angle in Degrees
        /// </summary>
        public double Putting_BallDirectionAngleDeg;

        public double Putting_BallSpeedMPH;

        public GolfClubType ClubType;
    }
}
