/*
 * Holds one club's base shot and the percentage offsets chosen on its sliders, and turns them into
 * an adjusted ShotMessage to send. UpdateValue records an offset and returns the adjusted figure
 * for display. CompileShotMessage applies all stored offsets to a copy of ShotMessage and adds the
 * projected screen collision point and velocity from CalculateScreenPositionAndVelocityForShot.
 */
using TortaNex.Messaging.Models;
using System;

namespace TortaNex.AutoShooter
{
    public class ClubData
    {
        /// <summary>
        /// Slider values in whole percents, set only through UpdateValue. Speed, launch angle and
        /// spin rate scale by them, while direction and spin axis add a hundredth of them.
        /// </summary>
        public float BallSpeedDiff { get; set; }
        public float BallDirectionDiff { get; set; }
        public float LaunchAngleDiff { get; set; }
        public float SpinAxisDiff { get; set; }
        public float SpinRateDiff { get; set; }

        public string ClubName { get; set; } = "NONE";

        public ShotMessage ShotMessage { get; set; } = new ShotMessage();
        public ShotMessage ShotMessageDefault { get; set; } = new ShotMessage();

        public ClubData() { }

        /// <summary>
        /// ShotMessage and ShotMessageDefault become the same object, so a change made through one
        /// shows in the other.
        /// </summary>
        public ClubData(ShotMessage sm)
        {
            ShotMessage = sm;
            ShotMessageDefault = sm;
        }

        /// <summary>
        /// Item 1 to 5 picks direction, speed, launch angle, spin axis or spin rate. Direction and
        /// axis add value/100, so 50 adds 0.5. The others scale, so a BallSpeed of 167 with value
        /// 10 gives 167 + 16.7 = 183.7. Any other item changes nothing and returns 0.
        /// </summary>
        public float UpdateValue(int item, int value)
        {
            float returnValue = 0;

            switch (item)
            {
                case 1:
                    BallDirectionDiff = value;
                    returnValue = ShotMessageDefault.BallDirection + (BallDirectionDiff / 100.0f);
                    break;
                case 2:
                    BallSpeedDiff = value;
                    returnValue = ShotMessageDefault.BallSpeed;
                    returnValue += returnValue * (value / 100.0f);
                    break;
                case 3:
                    LaunchAngleDiff = value;
                    returnValue = ShotMessageDefault.LaunchAngle;
                    returnValue += returnValue * (value / 100.0f);
                    break;
                case 4:
                    SpinAxisDiff = value;
                    returnValue = ShotMessageDefault.SpinAxis + (SpinAxisDiff / 100.0f);
                    break;
                case 5:
                    SpinRateDiff = value;
                    returnValue = ShotMessageDefault.SpinRate;
                    returnValue += returnValue * (value / 100.0f);
                    break;
            }

            // returns the adjusted value
            return returnValue;
        }

        /// <summary>
        /// Works on a copy, so ShotMessage keeps its base values. For the Putter only the speed and
        /// direction offsets apply: speed 16 with BallSpeedDiff -25 gives 12, and launch angle,
        /// axis and rate stay as stored.
        /// </summary>
        public ShotMessage CompileShotMessage(IFullSystemInterface fsi)
        {
            ShotMessage sm = new ShotMessage
            {
                BallSpeed = ShotMessage.BallSpeed,
                BallDirection = ShotMessage.BallDirection,
                RecommendPuttDetected = ShotMessage.RecommendPuttDetected,
                LaunchAngle = ShotMessage.LaunchAngle,
                SpinAxis = ShotMessage.SpinAxis,
                SpinRate = ShotMessage.SpinRate,
                BackSpin = 1500,
                SideSpin = 0
            };

            sm.BallSpeed += (sm.BallSpeed * (BallSpeedDiff / 100.0f));
            sm.BallDirection += (BallDirectionDiff / 100.0f);
            if (ClubName == "Putter")
            {
                sm.RecommendPuttDetected = true;
            }
            else
            {
                sm.LaunchAngle += (sm.LaunchAngle * (LaunchAngleDiff / 100.0f));
                sm.SpinAxis += (SpinAxisDiff / 100.0f);
                sm.SpinRate += (sm.SpinRate * (SpinRateDiff / 100.0f));
            }

            CalculateScreenPositionAndVelocityForShot(sm.BallSpeed, sm.BallDirection, sm.LaunchAngle, fsi.TrackingConfiguration.TeeToScreen, fsi.TrackingConfiguration.TrackingWidth, out double screenCollisionX, out double screenCollisionY, out double velX, out double velY, out double velZ);

            sm.ScreenCollisionX = (float)screenCollisionX;
            sm.ScreenCollisionY = (float)screenCollisionY;
            sm.VelocityX = (float)velX;
            sm.VelocityY = (float)velY;
            sm.VelocityZ = (float)velZ;

            return sm;
        }

        /// <summary>
        /// Distances are in inches and times in seconds. A straight shot, direction 0, meets the
        /// screen at half of simWidthInches.
        /// </summary>
        public static void CalculateScreenPositionAndVelocityForShot(double ballSpeedMPH, double ballDirectionDegrees, double launchAngleDegrees, double teeToScreenDistanceInches, double simWidthInches, out double screenCollisionX, out double screenCollisionY, out double velX, out double velY, out double velZ)
        {
            // Ball speed for cos calculations
            double velocityInInchesPerSecond = ballSpeedMPH * MathHelper.MilesPerHourToInchesPerSecond;
            double magForCosCalcs = (velocityInInchesPerSecond * Math.Cos(launchAngleDegrees * MathHelper.DegreesToRadians));

            // Velocity Calculations
            double velocityZ = (magForCosCalcs * Math.Cos(ballDirectionDegrees * MathHelper.DegreesToRadians));
            double velocityX = (magForCosCalcs * Math.Sin(ballDirectionDegrees * MathHelper.DegreesToRadians));
            double velocityY = (velocityInInchesPerSecond * Math.Sin(launchAngleDegrees * MathHelper.DegreesToRadians));

            // Time of collision
            double gravity = -386.09f;
            // Time to cover the tee-to-screen distance. Zero ball speed makes velocityZ 0, which
            // makes this infinite or NaN and carries into the collision point and velY.
            double collisionTime = teeToScreenDistanceInches / velocityZ;

            // Y value at the point in Time of Screen Collision
            double yAtCollisionTime = velocityY + (collisionTime * gravity);

            // Collision point X, Y on screen
            screenCollisionX = simWidthInches * 0.5 + velocityX * collisionTime;
            // Average of start and end vertical speed times the time, which equals velocityY*t +
            // 0.5*g*t squared. For velocityY 100 and t 0.1 this gives (100 + 61.391) / 2 * 0.1 =
            // 8.07.
            screenCollisionY = (velocityY + yAtCollisionTime) / 2.0 * collisionTime;

            // Velocity Components
            velX = velocityX;
            // velY is the vertical speed at the moment of collision, not at launch.
            velY = yAtCollisionTime;
            velZ = velocityZ;
        }

    }
}
