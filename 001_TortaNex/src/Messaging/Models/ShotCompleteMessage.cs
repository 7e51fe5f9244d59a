/*
 * Results after a shot: pin distance, whether the ball is in the hole, carry and total distance,
 * side offsets, apex, curve, air time and final ball location, plus an account ID that defaults to
 * "0".
 */
using TortaNex.Tracking;
using System;
using System.Net.Sockets;


namespace TortaNex.Messaging.Models
{
    public class ShotCompleteMessage
    {
        public string Type { get; set; } = "ShotCompleteMessage";
        public float DistanceToPin { get; set; }
        public bool BallInHole { get; set; }
        public float CarryDistance { get; set; }
        public float TotalDistance { get; set; }
        public float SideCarry { get; set; }
        public float SideTotal { get; set; }
        public float Apex { get; set; }
        public float Curve { get; set; }
        public float AirTime { get; set; }

        public BallLocation BallLocation { get; set; }
        public bool ShowIon3PostShotScreen { get; set; }

        public string AccountID { get; set; } = "0";

        public ShotCompleteMessage()
        {

        }
        /// <summary>
        /// Sets only pin distance, hole state, carry, total and location; SideCarry, SideTotal,
        /// Apex, Curve, AirTime and ShowIon3PostShotScreen keep their defaults.
        /// </summary>
        public ShotCompleteMessage(float distanceToPin, bool ballInHole, float carryDistance, float totalDistance, BallLocation ballLocation)
        {
            DistanceToPin = distanceToPin;
            BallInHole= ballInHole;
            CarryDistance = carryDistance;
            TotalDistance = totalDistance;
            BallLocation = ballLocation;
        }
    }
}
