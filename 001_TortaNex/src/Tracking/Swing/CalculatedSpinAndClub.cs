/*
 * Estimates backspin, sidespin and club head values for a shot from its ball speed, launch angle
 * and direction. Backspin comes from a fixed table of ten groups of three rows. The static
 * constructor first averages each group's ball speeds. The backspin method then picks the group
 * whose average is nearest the given speed and interpolates spin over launch angle between that
 * group's rows. Sidespin and club values are drawn at random within fixed bands, and all methods
 * share one Random instance and the Lerp helper.
 */
using System;

namespace TortaNex.Tracking.Swing
{   /// <summary>
    /// Generates plausible backspin, sidespin and club data for a shot when the camera could not supply them,
    /// based on the ball speed, launch angle and launch direction of the shot.
    /// </summary>
    internal static class CalculatedSpinAndClub
    {
        /// <summary>
        /// One reference shot. The lookup reads only BallSpeed, LaunchAngle and SpinRate, and
        /// expects three rows per group with launch angle rising from index 0 to index 2.
        /// </summary>
        private sealed class SpinTableDataRow
        {
            public double ClubSpeed { get; internal set; }
            public double AttackAngle { get; internal set; }
            /// <summary>
            /// Averaged per group by the static constructor to pick the group nearest the shot's
            /// ball speed.
            /// </summary>
            public double BallSpeed { get; internal set; }
            /// <summary>
            /// Used as the x axis of the spin interpolation; the first and last row of a group also
            /// set the clamping limits.
            /// </summary>
            public double LaunchAngle { get; internal set; }
            /// <summary>
            /// The interpolated value that is returned as backspin.
            /// </summary>
            public double SpinRate { get; internal set; }
            public double Carry { get; internal set; }
            public double Total { get; internal set; }
            public double DynamicLoft { get; internal set; }
        }

        /// <summary>
        /// Returned by GetRandomClubData; the setters are internal, so code outside this assembly
        /// can read these values but not set them.
        /// </summary>
        public sealed class ClubData
        {
            /// <summary>
            /// Ball speed times a random factor from 0.67 up to but not including 0.72.
            /// </summary>
            public double HeadSpeed { get; internal set; }
            /// <summary>
            /// A random value in [-1, 1), centred on zero.
            /// </summary>
            public double FaceAngle { get; internal set; }
            /// <summary>
            /// Drawn independently of FaceAngle, in the same [-1, 1) band.
            /// </summary>
            public double PathAngle { get; internal set; }
        }

        /// <summary>
        /// Created once with the type and reused by every random draw in this class.
        /// </summary>
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// Each group has exactly three rows with attack angles -5, 0 and 5. In every group, launch
        /// angle rises and spin falls from the first row to the third, so each interpolation range
        /// below is positive.
        /// </summary>
        private static readonly SpinTableDataRow[][] HighSpeedsTableMen = new SpinTableDataRow[][]
        {
            // Club Speed = 75
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    // This group's lowest ball speed, 104, is the lower limit checked at the top
                    // of the backspin method.
                    ClubSpeed = 75.0, AttackAngle = -5.0, BallSpeed = 104.0,
                    LaunchAngle = 14.6, SpinRate = 3722.0,
                    Carry = 143.0, Total = 166.0, DynamicLoft = 18.2
                },
                new SpinTableDataRow {
                    ClubSpeed = 75.0, AttackAngle = 0.0, BallSpeed = 107.0,
                    LaunchAngle = 16.3, SpinRate = 3121.0,
                    Carry = 154.0, Total = 178.0, DynamicLoft = 19.2
                },
                new SpinTableDataRow {
                    ClubSpeed = 75.0, AttackAngle = 5.0, BallSpeed = 108.0,
                    LaunchAngle = 19.2, SpinRate = 2720.0,
                    Carry = 164.0, Total = 187.0, DynamicLoft = 21.8
                }
            },

            // Club Speed = 80
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 80.0, AttackAngle = -5.0, BallSpeed = 113.0,
                    LaunchAngle = 12.9, SpinRate = 3652.0,
                    Carry = 160.0, Total = 176.0, DynamicLoft = 16.2
                },
                new SpinTableDataRow {
                    ClubSpeed = 80.0, AttackAngle = 0.0, BallSpeed = 115.0,
                    LaunchAngle = 15.5, SpinRate = 3179.0,
                    Carry = 171.0, Total = 187.0, DynamicLoft = 18.3
                },
                new SpinTableDataRow {
                    ClubSpeed = 80.0, AttackAngle = 5.0, BallSpeed = 116.0,
                    LaunchAngle = 18.0, SpinRate = 2648.0,
                    Carry = 181.0, Total = 197.0, DynamicLoft = 20.3
                }
            },

            // Club Speed = 85
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 85.0, AttackAngle = -5.0, BallSpeed = 121.0,
                    LaunchAngle = 11.9, SpinRate = 3669.0,
                    Carry = 175.0, Total = 199.0, DynamicLoft = 15.0
                },
                new SpinTableDataRow {
                    ClubSpeed = 85.0, AttackAngle = 0.0, BallSpeed = 123.0,
                    LaunchAngle = 14.5, SpinRate = 3164.0,
                    Carry = 187.0, Total = 211.0, DynamicLoft = 17.1
                },
                new SpinTableDataRow {
                    ClubSpeed = 85.0, AttackAngle = 5.0, BallSpeed = 124.0,
                    LaunchAngle = 17.0, SpinRate = 2596.0,
                    Carry = 197.0, Total = 223.0, DynamicLoft = 19.1
                }
            },

            // Club Speed = 90
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    // This group's ball speeds average (129 + 131 + 132) / 3 = 130.67, which is
                    // the group the backspin lookup picks for a speed of 130.
                    ClubSpeed = 90.0, AttackAngle = -5.0, BallSpeed = 129.0,
                    LaunchAngle = 11.1, SpinRate = 3689.0,
                    Carry = 191.0, Total = 215.0, DynamicLoft = 14.0
                },
                new SpinTableDataRow {
                    ClubSpeed = 90.0, AttackAngle = 0.0, BallSpeed = 131.0,
                    LaunchAngle = 13.4, SpinRate = 3093.0,
                    Carry = 203.0, Total = 228.0, DynamicLoft = 15.8
                },
                new SpinTableDataRow {
                    ClubSpeed = 90.0, AttackAngle = 5.0, BallSpeed = 132.0,
                    LaunchAngle = 16.4, SpinRate = 2633.0,
                    Carry = 214.0, Total = 239.0, DynamicLoft = 18.5
                }
            },

            // Club Speed = 95
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 95.0, AttackAngle = -5.0, BallSpeed = 137.0,
                    LaunchAngle = 9.9, SpinRate = 3626.0,
                    Carry = 207.0, Total = 243.0, DynamicLoft = 12.6
                },
                new SpinTableDataRow {
                    ClubSpeed = 95.0, AttackAngle = 0.0, BallSpeed = 138.0,
                    LaunchAngle = 12.7, SpinRate = 3114.0,
                    Carry = 219.0, Total = 244.0, DynamicLoft = 15.0
                },
                new SpinTableDataRow {
                    ClubSpeed = 95.0, AttackAngle = 5.0, BallSpeed = 140.0,
                    LaunchAngle = 15.7, SpinRate = 2595.0,
                    Carry = 231.0, Total = 256.0, DynamicLoft = 17.6
                }
            },

            // Club Speed = 100
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 100.0, AttackAngle = -5.0, BallSpeed = 144.0,
                    LaunchAngle = 9.6, SpinRate = 3722.0,
                    Carry = 222.0, Total = 244.0, DynamicLoft = 12.2
                },
                new SpinTableDataRow {
                    ClubSpeed = 100.0, AttackAngle = 0.0, BallSpeed = 146.0,
                    LaunchAngle = 12.1, SpinRate = 3118.0,
                    Carry = 235.0, Total = 272.0, DynamicLoft = 14.3
                },
                new SpinTableDataRow {
                    ClubSpeed = 100.0, AttackAngle = 5.0, BallSpeed = 148.0,
                    LaunchAngle = 14.9, SpinRate = 2538.0,
                    Carry = 247.0, Total = 272.0, DynamicLoft = 16.7
                }
            },

            // Club Speed = 105
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 105.0, AttackAngle = -5.0, BallSpeed = 152.0,
                    LaunchAngle = 8.7, SpinRate = 3675.0,
                    Carry = 237.0, Total = 260.0, DynamicLoft = 11.1
                },
                new SpinTableDataRow {
                    ClubSpeed = 105.0, AttackAngle = 0.0, BallSpeed = 154.0,
                    LaunchAngle = 11.2, SpinRate = 3038.0,
                    Carry = 251.0, Total = 275.0, DynamicLoft = 13.2
                },
                new SpinTableDataRow {
                    ClubSpeed = 105.0, AttackAngle = 5.0, BallSpeed = 155.0,
                    LaunchAngle = 14.5, SpinRate = 2563.0,
                    Carry = 263.0, Total = 288.0, DynamicLoft = 16.2
                }
            },

            // Club Speed = 110
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 110.0, AttackAngle = -5.0, BallSpeed = 160.0,
                    LaunchAngle = 7.7, SpinRate = 3570.0,
                    Carry = 252.0, Total = 275.0, DynamicLoft = 9.9
                },
                new SpinTableDataRow {
                    ClubSpeed = 110.0, AttackAngle = 0.0, BallSpeed = 162.0,
                    LaunchAngle = 10.5, SpinRate = 2970.0,
                    Carry = 266.0, Total = 291.0, DynamicLoft = 12.3
                },
                new SpinTableDataRow {
                    ClubSpeed = 110.0, AttackAngle = 5.0, BallSpeed = 163.0,
                    LaunchAngle = 13.7, SpinRate = 2435.0,
                    Carry = 279.0, Total = 305.0, DynamicLoft = 15.2
                }
            },

            // Club Speed = 115
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    ClubSpeed = 115.0, AttackAngle = -5.0, BallSpeed = 168.0,
                    LaunchAngle = 7.0, SpinRate = 3548.0,
                    Carry = 266.0, Total = 290.0, DynamicLoft = 9.2
                },
                new SpinTableDataRow {
                    ClubSpeed = 115.0, AttackAngle = 0.0, BallSpeed = 170.0,
                    LaunchAngle = 9.8, SpinRate = 2919.0,
                    Carry = 281.0, Total = 306.0, DynamicLoft = 11.6
                },
                new SpinTableDataRow {
                    ClubSpeed = 115.0, AttackAngle = 5.0, BallSpeed = 171.0,
                    LaunchAngle = 13.0, SpinRate = 2358.0,
                    Carry = 295.0, Total = 321.0, DynamicLoft = 14.4
                }
            },

            // Club Speed = 120
            new SpinTableDataRow[]
            {
                new SpinTableDataRow {
                    // This group's highest ball speed, 179, is the upper limit checked in the
                    // backspin method.
                    ClubSpeed = 120.0, AttackAngle = -5.0, BallSpeed = 176.0,
                    LaunchAngle = 6.1, SpinRate = 3433.0,
                    Carry = 281.0, Total = 305.0, DynamicLoft = 8.1
                },
                new SpinTableDataRow {
                    ClubSpeed = 120.0, AttackAngle = 0.0, BallSpeed = 178.0,
                    LaunchAngle = 9.3, SpinRate = 2890.0,
                    Carry = 296.0, Total = 321.0, DynamicLoft = 11.0
                },
                new SpinTableDataRow {
                    ClubSpeed = 120.0, AttackAngle = 5.0, BallSpeed = 179.0,
                    LaunchAngle = 12.6, SpinRate = 2343.0,
                    Carry = 310.0, Total = 350.0, DynamicLoft = 14.0
                }
            }
        };

        /// <summary>
        /// Sized from the table's length. C# runs static field initializers in textual order, so
        /// the table already exists here; the static constructor fills in the values.
        /// </summary>
        private static readonly double[] HighSpeedsAveragesMen = new double[HighSpeedsTableMen.Length];

        /// <summary>
        /// Runs once before the class is first used, so every lookup sees the averages already
        /// filled in.
        /// </summary>
        static CalculatedSpinAndClub()
        {
            // One average per group, in table order, so index i of the averages matches group i of
            // the table.
            for (int i = 0; i < HighSpeedsTableMen.Length; i++)
            {
                // Only indexes 0 to 2 are averaged, matching three rows per group; for example,
                // the first group gives (104 + 107 + 108) / 3 = 106.33.
                HighSpeedsAveragesMen[i] = (HighSpeedsTableMen[i][0].BallSpeed + HighSpeedsTableMen[i][1].BallSpeed +
                    HighSpeedsTableMen[i][2].BallSpeed) / 3.0;
            }
        }

        /// <summary>
        /// Gets a random, but valid spin rate close to what is reasonable for the given ball speed and launch
        /// angle of the shot.
        /// </summary>
        /// <param name="ballSpeed"></param>
        /// <param name="launchAngle"></param>
        /// <returns></returns>
        public static double FindMostSuitableBackspinForBallSpeedAndLaunchAngle(double ballSpeed, double launchAngle)
        {
            // Speeds outside the table's ball speed span skip the lookup entirely. The limits 104
            // and 179 themselves still go through the table.
            if (ballSpeed is < 104 or > 179) // Too high / low of a ball speed
            {
                // Random backspin from 800 up to just under 2000, independent of launch angle.
                return Lerp(800, 2000, Rnd.NextDouble());
            }

            // Starts at the first group, so a speed nearest that group keeps index 0.
            int closestBallSpeedIndex = 0;
            // Find which row index has a matching ball speed (compare to the average, since
            // all rows should have almost identical ball speeds).
            var closestBallSpeedDiff = Math.Abs(HighSpeedsAveragesMen[0] - ballSpeed);
            for (int i = 0; i < HighSpeedsAveragesMen.Length; i++)
            {
                var diff = Math.Abs(HighSpeedsAveragesMen[i] - ballSpeed);
                // The strict comparison keeps the earlier, lower-speed group when two averages are
                // equally near.
                if (diff < closestBallSpeedDiff)
                {
                    closestBallSpeedDiff = diff;
                    closestBallSpeedIndex = i;
                }
            }

            // For example, with a ball speed of 130, the group averaging 130.67 is 0.67 away and
            // the one averaging 122.67 is 7.33 away, so the 90 group is chosen.
            var currentBallSpeedData = HighSpeedsTableMen[closestBallSpeedIndex];

            // Make sure to stay within the bounds of what
            // that ball's speed data can handle.
            if (launchAngle < currentBallSpeedData[0].LaunchAngle)
            {
                // Clamping keeps t within 0 to 1 below, so the result never leaves the group's own
                // spin range; angles under the first row's angle return the first row's spin.
                launchAngle = currentBallSpeedData[0].LaunchAngle;
            }
            else if (launchAngle > currentBallSpeedData[2].LaunchAngle)
            {
                // Angles over the third row's angle return the third row's spin.
                launchAngle = currentBallSpeedData[2].LaunchAngle;
            }

            // Lerp and return an accurate backspin using the launch angle,
            // which (along with ball speed) dictates how much spin is produced
            // in actual shots on average.
            if (launchAngle < currentBallSpeedData[1].LaunchAngle)
            {
                // Below the middle row's angle, spin is interpolated between rows 0 and 1. At
                // exactly the middle angle, the else branch runs with t = 0 and returns the middle
                // spin.
                var range = currentBallSpeedData[1].LaunchAngle - currentBallSpeedData[0].LaunchAngle;
                // t is the fraction of the way from row 0's angle to row 1's. For example, in the
                // first group an angle of 15.5 gives (15.5 - 14.6) / 1.7 ≈ 0.53, and spin ≈ 3722 -
                // 0.53 × 601 ≈ 3404.
                var t = (launchAngle - currentBallSpeedData[0].LaunchAngle) / range;
                return Lerp(currentBallSpeedData[0].SpinRate, currentBallSpeedData[1].SpinRate, t);
            }
            else
            {
                // Worked example with speed 130 and angle 15 in the 90 group: range = 16.4 - 13.4
                // = 3.0, t = (15 - 13.4) / 3.0 ≈ 0.533, and spin = 3093 + 0.533 × (2633 - 3093) ≈
                // 2848.
                var range = currentBallSpeedData[2].LaunchAngle - currentBallSpeedData[1].LaunchAngle;
                var t = (launchAngle - currentBallSpeedData[1].LaunchAngle) / range;
                return Lerp(currentBallSpeedData[1].SpinRate, currentBallSpeedData[2].SpinRate, t);
            }
        }

        /// <summary>
        /// Gets fake, but random sidespin based on the rifle direction, resulting in
        /// it going the same direction as the rifle direction.
        /// </summary>
        /// <param name="direction">The rifle direction.</param>
        /// <returns>Sidespin that is in the same direction as the passed-in direction.</returns>
        public static double GetRandomSideSpin(double direction)
        {
            // NextDouble is in [0, 1), so the lerp below never reaches its second bound. A
            // direction of exactly 0 counts as non-negative and gets positive sidespin, and the
            // magnitude always falls from 40 up to just under 400.
            var randVal = Rnd.NextDouble();
            // The direction and side spin should roughly match
            return direction < 0 ? Lerp(-400, -40, randVal) : Lerp(40, 400, randVal);
        }

        /// <summary>
        /// Builds values without any camera input; the ball speed only scales the head speed.
        /// </summary>
        public static ClubData GetRandomClubData(double ballSpeedMph)
        {
            // For example, a ball speed of 150 gives a head speed from 100.5 up to just under 108;
            // face and path angles each take their own draw.
            return new ClubData
            {
                HeadSpeed = ballSpeedMph * Lerp(0.67, 0.72, Rnd.NextDouble()), // Reasonable head speed
                FaceAngle = (Rnd.NextDouble() - 0.5) * 2.0,
                PathAngle = (Rnd.NextDouble() - 0.5) * 2.0
            };
        }

        /// <summary>
        /// Like Mathf.Lerp() in Unity, gets a value between val0 and val1 that is some percentage (t) between those.
        /// </summary>
        /// <param name="val0"></param>
        /// <param name="val1"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        private static double Lerp(double val0, double val1, double t)
        {
            // t is not clamped: 0 returns val0, 1 returns val1, and values outside 0 to 1
            // extrapolate. Every caller here passes t within 0 to 1, the backspin path through
            // clamping and the others through NextDouble.
            return ((1.0 - t) * val0) + (t * val1);
        }
    }
}
