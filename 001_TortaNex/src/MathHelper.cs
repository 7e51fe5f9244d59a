using System;
using System.Globalization;
// ReSharper disable LocalVariableHidesMember
// ReSharper disable InconsistentNaming
namespace TortaNex
{
    internal static class MathHelper
    {
        public struct LaunchValues
        {
            public double Angle;

            public double Direction;
            public double Speed;

            /// <summary>
            /// Speed is in inches per second; the factor is 3600 / 63360. For example, 1760 in/s
            /// becomes about 100 mph.
            /// </summary>
            public double SpeedMPH => Speed * InchesPerSecondToMilesPerHour;
        }

        private const float FloorY = 0.8399F; // Y position on the spinfloor where the ball center is

        public const long SecondsInADay = 86400;
        public const long MillisecondsInADay = 86400000;

        public const float InchesPerSecondToMilesPerHour = 0.0568182f;

        public const float MilesPerHourToInchesPerSecond = 17.6f;
        /// <summary>
        /// This is -32 ft/s² expressed as -384 in/s², doubled, because the formulas below use g/2
        /// terms in inches.
        /// </summary>
        public const double GravityInInchesPerSecond = -768;
        public const double INCHES_TO_FEET_TO_MAKE_DAN_FEEL_BETTER = 1.0 / 12.0; // Converts from inches to feet during the simulation process
        public const float SCREENFRAME_TO_SCREEN_IN_INCHES_TO_HELP_DAN = 13.5f; // Distance from the "virtual put" location to the real screen, it's a constant

        private const float RadiansToDegrees = 57.2958f;
        public const double DegreesToRadians = 0.017453299835324287;

        private static float s_fudgeOffset;

        public static void SetFudgeOffset(string val)
        {
            try
            {
                s_fudgeOffset = float.Parse(val, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                s_fudgeOffset = 0;
            }
        }

        public static void SetFudgeOffset(float val)
        {
            s_fudgeOffset = val;
        }

        public static float GetFudgeOffset()
        {
            //New Way where we take added percent of real coords
            return s_fudgeOffset / 100 + 1;
        }

        public static float GetFudgeOffsetPercentage()
        {
            return s_fudgeOffset;
        }

        /// <summary>
        /// Helper function to calculate the launch angle from velocity values and the ball height.
        /// </summary>
        /// <param name="velX">The velocity of the ball on the X axis (sideways).</param>
        /// <param name="velY">The velocity of the ball on the Y axis (up and down).</param>
        /// <param name="velZ">The velocity of the ball on the Z axis (downrange).</param>
        /// <param name="posY">The position of the ball on the Y axis.</param>
        /// <returns></returns>
        public static double GetLaunchAngle(double velX, double velY, double velZ, double posY)
        {
            // A zero velocity returns 0 here and so avoids dividing 0 by 0 below.
            if (velX == 0 && velY == 0 && velZ == 0)
            {
                return 0;
            }

            // Heights below the floor are clamped to 0 so the square root term cannot fall below
            // velY².
            var heightAboveFloor = posY - FloorY;
            if (heightAboveFloor < 0)
            {
                heightAboveFloor = 0;
            }

            var velForward = Math.Sqrt(velX * velX + velZ * velZ);
            // Gravity is negative, so the term under the square root grows with height. The
            // vertical speed is treated as positive, so the angle is never below 0. If velForward
            // is 0, Atan of infinity gives 90 degrees.
            return Math.Atan(Math.Sqrt(velY * velY - 2 * GravityInInchesPerSecond * heightAboveFloor) / velForward) * RadiansToDegrees;
        }

        /// <summary>
        /// Helper function to check if the ball lands too far from the tee to screen distance to have been hit.
        /// </summary>
        /// <param name="velX">The velocity of the ball on the X axis (sideways).</param>
        /// <param name="velY">The velocity of the ball on the Y axis (up and down).</param>
        /// <param name="velZ">The velocity of the ball on the Z axis (downrange).</param>
        /// <param name="posY">The position of the ball on the Y axis.</param>
        /// <param name="teeToScreenInInches">The distance in inches from the tee to the screen surface.</param>
        /// <returns></returns>
        public static bool CheckIfThrownBall(double velX, double velY, double velZ, double posY, double teeToScreenInInches)
        {
            if (velX == 0 && velY == 0 && velZ == 0)
            {
                return false;
            }

            // Time until the ball falls back to the floor height. For example, with velY 0 and
            // posY 1.8399, time is √(1536) / 768, about 0.051 s.
            var time = (Math.Sqrt(velY * velY - 2 * GravityInInchesPerSecond * (posY - FloorY)) - velY) / -GravityInInchesPerSecond;
            // Accepts only a flight distance within 24 inches either side of the tee to screen
            // distance; anything outside that band counts as thrown.
            return time * velZ > teeToScreenInInches + 24 || time * velZ < teeToScreenInInches - 24;
        }

        /// <summary>
        /// Helper function to calculate the spin rate from two values (backspin and sidespin).
        /// </summary>
        /// <param name="backSpin">The value of the back spin.</param>
        /// <param name="sideSpin">The value of the side spin.</param>
        /// <returns>The spin rate.</returns>
        public static double GetSpinRateFromSpinValues(double backSpin, double sideSpin)
        {
            return Math.Sqrt(backSpin * backSpin + sideSpin * sideSpin);
        }

        /// <summary>
        /// Helper function to calculate the spin axis from two values (backspin and sidespin).
        /// </summary>
        /// <param name="backSpin">The value of the back spin.</param>
        /// <param name="sideSpin">The value of the side spin.</param>
        /// <returns></returns>
        public static double GetSpinAxisFromSpinValues(double backSpin, double sideSpin)
        {
            // The result is in degrees: 0 for pure backspin, and positive when sideSpin is
            // positive.
            return Math.Atan2(sideSpin, backSpin) * RadiansToDegrees;
        }

        /// <summary>
        /// Helper function to calculate the ball speed from velocity values.
        /// </summary>
        /// <param name="velX">The velocity of the ball on the X axis (sideways).</param>
        /// <param name="velY">The velocity of the ball on the Y axis (up and down).</param>
        /// <param name="velZ">The velocity of the ball on the Z axis (downrange).</param>
        /// <returns></returns>
        public static double GetBallSpeed(double velX, double velY, double velZ)
        {
            return Math.Sqrt(velX * velX + velY * velY + velZ * velZ) * InchesPerSecondToMilesPerHour;
        }

        /// <summary>
        /// Helper function to calculate the ball's horizontal direction from position values.
        /// </summary>
        /// <param name="posX">The position of the ball on the X axis (sideways).</param>
        /// <param name="distToScreen">The position of the ball on the Z axis (downrange).</param>
        /// <param name="tracksWidth">Width of the tracks.</param>
        /// <param name="camOffset">The camera offset.</param>
        /// <param name="useOffset">Apply the ball directional offset to the results.</param>
        /// <returns></returns>
        public static double GetBallDirection(double posX, double distToScreen, double tracksWidth, double camOffset, bool useOffset = true)
        {
            // Measures X from the track centre shifted by the camera offset; for example, with
            // posX 30, width 40 and offset 2, centerX is 8.
            var centerX = posX - (tracksWidth / 2 + camOffset);
            var adjustedForOffsetCenterX = centerX;
            if (useOffset)
            {
                //New Way where we take added percent of real coords
                adjustedForOffsetCenterX = centerX * GetFudgeOffset();
            }

            return Math.Atan2(adjustedForOffsetCenterX, distToScreen) * RadiansToDegrees;
        }

        /// <summary>
        /// Helper function to calculate a putting ball speed from a full speed ball speed.
        /// </summary>
        /// <param name="ballSpeed">The speed of the ball.</param>
        /// <returns></returns>
        public static float CalculatePuttingBallSpeed(float ballSpeed)
        {
            // For example, 5 mph is 88 in/s, giving 13.5 / 88, about 0.153 s, which is then
            // clamped up to 0.5 s.
            var speed = ballSpeed * MilesPerHourToInchesPerSecond;  //Speed in Inches per second
            var time = SCREENFRAME_TO_SCREEN_IN_INCHES_TO_HELP_DAN / speed;     //Time in Seconds for ball to get to the screen
            if (time > 1)
            {
                // Clamping keeps the time between 0.5 and 1 second, which bounds the speed drop.
                time = 1;
            }
            if (time < 0.5f)
            {
                time = 0.5f;
            }

            // The drop is proportional to the clamped time, from about 0.38 to 0.77 mph, and is
            // subtracted directly in mph; a result below 0 is not clamped.
            var dropAmount = time * 0.76704544f;
            var newBallSpeed = ballSpeed - dropAmount;

            return newBallSpeed;
        }

        /// <summary>
        /// Helper function to calculate the launch values for a golf shot from velocity values and position values.
        /// </summary>
        /// <param name="velX">The velocity of the ball on the X axis (sideways).</param>
        /// <param name="velY">The velocity of the ball on the Y axis (up and down).</param>
        /// <param name="velZ">The velocity of the ball on the Z axis (downrange).</param>
        /// <param name="screenCollisionY">Y collision on the screen.</param>
        /// <returns></returns>
        public static LaunchValues CalcGolfLaunchValues(double velX, double velY, double velZ, double screenCollisionY)
        {
            var velForward = Math.Sqrt(velX * velX + velZ * velZ);

            double velUp;
            if (velY >= 0)
            {
                // Gravity is negative, so this adds |g|·y to velY². A negative screenCollisionY
                // can drive the root argument below zero and give NaN.
                velUp = Math.Sqrt(velY * velY - GravityInInchesPerSecond * screenCollisionY);
            }
            else
            {
                // For downward shots, the sign of velUp depends on whether velY² exceeds |g·y|;
                // otherwise the positive root of -velY² - g·y is used.
                if (velY * velY > Math.Abs(GravityInInchesPerSecond * screenCollisionY))
                {
                    velUp = -Math.Sqrt(velY * velY + GravityInInchesPerSecond * screenCollisionY);
                }
                else
                {
                    velUp = Math.Sqrt(-velY * velY - GravityInInchesPerSecond * screenCollisionY);
                }
            }

            var launchVals = new LaunchValues
            {
                Direction = Math.Atan2(velX, velZ) * RadiansToDegrees,
                Angle = Math.Atan2(velUp, velForward) * RadiansToDegrees,
                Speed = Math.Sqrt(velX * velX + velUp * velUp + velZ * velZ)
            };
            return launchVals;
        }

        /// <summary>
        /// Helper function to calculate the launch angle for a putt from coordinate information.
        /// </summary>
        /// <param name="y1">The first y location.</param>
        /// <param name="y2">The second y location.</param>
        /// <param name="spacing">The spacing value.</param>
        /// <returns></returns>
        public static double CalcLaunchAnglesFromFrameCoords(double y1, double y2, double spacing)
        {
            return Math.Atan2(y2 - y1, spacing) * RadiansToDegrees;
        }

        /// <summary>
        /// Helper function to create a putting location and ball speed given a ball direction, speed range and time delay from the speed.
        /// </summary>
        /// <param name="ballSpeedMPH">The speed of the ball.  In miles per hour.</param>
        /// <param name="ballDirectionDegrees">The sideways direction the ball is traveling</param>
        /// <param name="launchAngleDegrees">The up and down angle the ball is taveling</param>
        /// <param name="teeToScreenDistanceInches"> The distance in inches from the tee to the screen surface</param>
        /// <param name="simWidthInches">The width of the simulation, in inches.</param>
        /// <param name="screenCollisionX">Where would the shot enter the screen?  Out value.</param>
        /// <param name="screenCollisionY">Where would the shot enter the screen?  Out value.</param>
        /// <param name="velX">The velocity of the ball on the X axis (sideways).  Out value.</param>
        /// <param name="velY">The velocity of the ball on the Y axis (up and down).  Out value.</param>
        /// <param name="velZ">The velocity of the ball on the Z axis (downrange).  Out value.</param>
        public static void CalculateScreenPositionAndVelocityForShot(
            double ballSpeedMPH,
            double ballDirectionDegrees,
            double launchAngleDegrees,
            double teeToScreenDistanceInches,
            double simWidthInches,
            out double screenCollisionX,
            out double screenCollisionY,
            out double velX,
            out double velY,
            out double velZ
        )
        {
            // The horizontal speed is the full speed times cos of the launch angle; vy is the full
            // speed times sin of the angle.
            var speed = ballSpeedMPH * MilesPerHourToInchesPerSecond * Math.Cos(launchAngleDegrees * DegreesToRadians);
            var vz = speed * Math.Cos(ballDirectionDegrees * DegreesToRadians);
            var vx = speed * Math.Sin(ballDirectionDegrees * DegreesToRadians);
            var vy = ballSpeedMPH * MilesPerHourToInchesPerSecond * Math.Sin(launchAngleDegrees * DegreesToRadians);
            //Calculate shot values at the screenframe
            var time1 = teeToScreenDistanceInches / vz;

            //Calculate shot vaues about 1/2 foot down range
            var vy1 = vy + time1 * GravityInInchesPerSecond;

            //Calculate ball position at the frame.
            screenCollisionX = simWidthInches * 0.5 + vx * time1;
            // The average of the start and end vertical speeds times the time gives the height
            // reached at the frame.
            screenCollisionY = (vy + vy1) / 2 * time1;

            velX = vx;
            velY = vy1;
            velZ = vz;
        }

        /// <summary>
        /// Helper function to calculate the position values from a Linescan track value.
        /// </summary>
        /// <param name="val">The value to update.</param>
        /// <param name="x">Was this an x value, if sp, we need to adjust the orign and center it.</param>
        /// <param name="tracksWidth">The width of the tracks. This is only used if 'x' is true.</param>
        /// <returns></returns>
        public static float CalcLinescanTrackValue(float val, bool x, float tracksWidth = 0)
        {
            //Scale the value and modify it if it is an x value
            var temp = (val / 100);
            // Values are scaled down by 100, e.g. 2500 becomes 25; X values are then shifted by
            // half the track width so they are measured from the track edge.
            if (x)
            {
                temp += tracksWidth / 2;
            }

            //Return the new value
            return temp;
        }

        /// <summary>
        /// Helper function to calculate velocity values from a Linescan velocity value.
        /// </summary>
        /// <param name="val">The value to adjust.</param>
        /// <returns></returns>
        public static float CalcLinescanVelocityValue(float val)
        {
            //Convert the value and return it
            return val * MilesPerHourToInchesPerSecond;
        }

        /// <summary>
        /// Helper function to calculate the delay time in milliseconds to pass to the simulator.  Based on the balls z velocity and a gap for the bat to travel (defaults to a value we use).
        /// </summary>
        /// <param name="velZ">The velocity of the ball on the Z axis (downrange).</param>
        /// <param name="gap"></param>
        /// <returns></returns>
        public static float ShotDelay(float velZ, float gap = SCREENFRAME_TO_SCREEN_IN_INCHES_TO_HELP_DAN)
        {
            // For example, a velZ of 1350 in/s gives 13.5 / 1350 × 1000 = 10 ms. A velZ of 0 gives
            // infinity.
            return (gap / velZ) * 1000;
        }

        /// <summary>
        /// Helper function to get the millisecond timestamp from an input Date Time value.
        /// </summary>
        /// <param name="dateTime">The DateTime object to convert.</param>
        /// <returns></returns>
        public static long DateTimeToUnixTimestampInMilliseconds(DateTime dateTime)
        {
            // The DateTimeOffset constructor reads the DateTime's Kind; Unspecified is treated as
            // local time.
            var dto = new DateTimeOffset(dateTime).ToUniversalTime();
            return dto.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Helper function to get the millisecond timestamp from an input Date Time value.
        /// </summary>
        /// <param name="dateTime">The DateTime object to convert.</param>
        /// <returns></returns>
        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            // Returns milliseconds, the same value as DateTimeToUnixTimestampInMilliseconds.
            var dto = new DateTimeOffset(dateTime).ToUniversalTime();
            return dto.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Helper function to check if an input timestamp is the same as or later than another.
        /// </summary>
        /// <param name="source">The source timestamp.</param>
        /// <param name="compareTo">The timestamp to compare by.</param>
        /// <returns></returns>
        public static bool CompareTimestampsByDayOnly(long source, long compareTo)
        {
            //Convert the epoch to date time offsets
            var datetimeOffset1 = DateTimeOffset.FromUnixTimeMilliseconds(source);
            var datetimeOffset2 = DateTimeOffset.FromUnixTimeMilliseconds(compareTo);
            return datetimeOffset1.Date >= datetimeOffset2.Date;
        }

        /// <summary>
        /// Helper function to get the day difference from two timestamps.
        /// </summary>
        /// <param name="source">The source timestamp.</param>
        /// <param name="compareTo">The timestamp to compare by.</param>
        /// <returns></returns>
        public static int DayDifferenceFromTimestamps(long source, long compareTo)
        {
            //Convert the epoch to date time offsets
            var datetimeOffset1 = DateTimeOffset.FromUnixTimeMilliseconds(source);
            var datetimeOffset2 = DateTimeOffset.FromUnixTimeMilliseconds(compareTo);
            // Counts whole 24-hour periods, truncated toward zero; it is negative when compareTo
            // comes earlier than source.
            return (datetimeOffset2 - datetimeOffset1).Days;
        }

        /// <summary>
        /// Converts a timestamp to a local data time string.
        /// </summary>
        /// <param name="timestamp">The timestamp to convert.</param>
        /// <param name="format">The format of the returned string.</param>
        /// <returns></returns>
        public static string DateTimeStringFromTimestamp(long timestamp, string format = "yyyy-MM-dd HH:mm:ss.fff Z")
        {
            // A zero timestamp is treated as "now", not as the Unix epoch.
            if (timestamp == 0)
            {
                var offset2 = DateTimeOffset.UtcNow;
                return offset2.ToLocalTime().DateTime.ToString(format);
            }

            var offset = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
            return offset.ToLocalTime().DateTime.ToString(format);
        }
    }
}
