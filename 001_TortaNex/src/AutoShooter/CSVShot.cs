/*
 * Holds one recorded shot from a CSV row: its measured launch values and E6 carry and total, plus
 * the TORBENIA carry and total filled in later and the differences between the two.
 * CompileShotMessage turns the launch values into a ShotMessage with spin and screen-collision
 * data. ExportCSV writes the row back in the column order of the shooter's header, and
 * UpdateTORBENIAValues records the comparison figures.
 */
using TortaNex.Messaging.Models;
using System;
using System.Globalization;

namespace TortaNex.AutoShooter
{
    public class CSVShot
    {
        public string ClubName { get; set; } = "NONE";
        /// <summary>
        /// Times this shot has been fired; it is neither read from nor written to the CSV.
        /// </summary>
        public int ShotCounter { get; set; }
        public float BallSpeed { get; set; }
        public float ClubSpeed { get; set; }
        public float LaunchAngle { get; set; }
        public float BallDirection { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        public float Carry_E6 { get; set; }
        public float Total_E6 { get; set; }
        public float Carry_TORBENIA { get; set; }
        public float Total_TORBENIA { get; set; }
        public float Carry_Diff { get; set; }
        public float Total_Diff { get; set; }
        public float Carry_Diff_Perc { get; set; }
        public float Total_Diff_Perc { get; set; }

        public ShotMessage ShotMessage { get; set; }

        public CSVShot() { }

        /// <summary>
        /// Leaves the other measurements at 0 and ShotMessage null until CompileShotMessage runs.
        /// </summary>
        public CSVShot(float ballSpeed, float launchAngle, float backSpin, float sideSpin, float carryE6, string clubName)
        {
            BallSpeed = ballSpeed;
            LaunchAngle = launchAngle;
            BackSpin = backSpin;
            SideSpin = sideSpin;
            Carry_E6 = carryE6;
            ClubName = clubName;
        }

        /// <summary>
        /// Field order must match the header written by CSVShooter.ExportFile; values use a dot
        /// decimal on any machine.
        /// </summary>
        public string ExportCSV(bool fullValue, bool lastRow)
        {
            var culture = CultureInfo.InvariantCulture;
            // With fullValue false, only the first nine columns are written.
            var returnVal = ClubName + "," +
                Total_E6.ToString(culture) + "," + Carry_E6.ToString(culture) + "," +
                BallSpeed.ToString(culture) + "," + ClubSpeed.ToString(culture) + "," +
                LaunchAngle.ToString(culture) + "," + BackSpin.ToString(culture) + "," +
                SideSpin.ToString(culture) + "," + BallDirection.ToString(culture);

            if (fullValue)
            {
                returnVal += "," +
                    Carry_TORBENIA.ToString(culture) + "," + Carry_Diff.ToString(culture) + "," +
                    Carry_Diff_Perc.ToString(culture) + "," + Total_TORBENIA.ToString(culture) + "," +
                    Total_Diff.ToString(culture) + "," + Total_Diff_Perc.ToString(culture);
            }

            // The caller passes lastRow for the final row so the file ends without an empty line.
            if (!lastRow)
            {
                returnVal += Environment.NewLine;
            }

            return returnVal;
        }

        /// <summary>
        /// Rebuilds ShotMessage on each call. Spin axis and rate come from back spin and side spin
        /// through MathHelper, and fsi must have a TrackingConfiguration.
        /// </summary>
        public void CompileShotMessage(IFullSystemInterface fsi)
        {
            ShotMessage = new ShotMessage
            {
                BallSpeed = BallSpeed,
                BallDirection = BallDirection,
                RecommendPuttDetected = false,
                LaunchAngle = LaunchAngle,
                BackSpin = BackSpin,
                SideSpin = SideSpin,
                SpinAxis = (float)MathHelper.GetSpinAxisFromSpinValues(BackSpin, SideSpin),
                SpinRate = (float)MathHelper.GetSpinRateFromSpinValues(BackSpin, SideSpin)
            };
            MathHelper.CalculateScreenPositionAndVelocityForShot(ShotMessage.BallSpeed, ShotMessage.BallDirection, ShotMessage.LaunchAngle, fsi.TrackingConfiguration.TeeToScreen, fsi.TrackingConfiguration.TrackingWidth, out double screenCollisionX, out double screenCollisionY, out double velX, out double velY, out double velZ);

            ShotMessage.ScreenCollisionX = (float)screenCollisionX;
            ShotMessage.ScreenCollisionY = (float)screenCollisionY;
            ShotMessage.VelocityX = (float)velX;
            ShotMessage.VelocityY = (float)velY;
            ShotMessage.VelocityZ = (float)velZ;
        }

        /// <summary>
        /// For example, Carry_E6 200 and fsCarry 210 give Carry_Diff 10, then 10 / 210 * 100 =
        /// 4.7619, rounded to 4.76 and stored as 0.0476. A simulator value of 0 divides by zero and
        /// gives an infinite or NaN percentage.
        /// </summary>
        public void UpdateTORBENIAValues(float fsCarry, float fsTotal)
        {
            Carry_TORBENIA = fsCarry;
            Total_TORBENIA = fsTotal;

            Carry_Diff = Carry_TORBENIA - Carry_E6;
            float carryPer = Carry_Diff / Carry_TORBENIA * 100;
            // rounds
            carryPer = (float)Math.Round(carryPer * 100) / 100;
            // makes into a decimal
            Carry_Diff_Perc = carryPer / 100;

            Total_Diff = Total_TORBENIA - Total_E6;
            float totalPer = Total_Diff / Total_TORBENIA * 100;
            // rounds
            totalPer = (float)Math.Round(totalPer * 100) / 100;
            // makes into a decimal
            Total_Diff_Perc = totalPer / 100;
        }

    }
}
