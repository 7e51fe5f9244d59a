/*
 * Sends shot events as JSON to clients registered as TortaNexNode: a begin-shot notice, then a
 * SwingCatShotMessage built from the launch data and the completed flight.
 */
using TortaNex.Messaging.Models;
using TortaNex.Server;
using Newtonsoft.Json;

namespace TortaNex.Handlers
{
    internal class SwingCatHandler
    {
        private readonly ISocketServer _server;

        public SwingCatHandler(ISocketServer server)
        {
            _server = server;
        }

        public void SendShotBegin()
        {
            var swingcatMessage = new StandardMessage { Type = "swingcatbeginshot" };
            _server.BroadcastToType(JsonConvert.SerializeObject(swingcatMessage), ClientType.TortaNexNode);
        }

        /// <summary>
        /// Carry, total distance and distance to pin come from the completed-shot message, the rest
        /// from the launch message. The Display values copy the raw spin and speed, while club
        /// type, descent, deviation and total spins are fixed at zero.
        /// </summary>
        public void SendShotData(ShotMessage sm, ShotCompleteMessage scm)
        {
            var scShot = new SwingCatShotMessage();
            scShot.BackSpin = sm.BackSpin;
            scShot.BallSpeed = sm.BallSpeed;
            scShot.Carry = scm.CarryDistance;
            scShot.ClubFaceAngle = sm.ClubAngleFace;
            scShot.ClubHeadSpeed = sm.ClubHeadSpeed;
            scShot.ClubPathAngle = sm.ClubAnglePath;
            scShot.ClubType = 0;
            scShot.DescentAngle = 0.000f;
            scShot.Deviation = 0.000f;
            scShot.DeviationAngle = 0.000f;
            scShot.DisplayBackSpin = sm.BackSpin;
            scShot.DisplayBallSpeed = sm.BallSpeed;
            scShot.DisplaySideSpin = sm.SideSpin;
            scShot.DisplayTotalSpin = 0.000f;
            scShot.DistanceToPin = scm.DistanceToPin;
            scShot.LaunchAngle = sm.LaunchAngle;
            scShot.LaunchDirection = sm.BallDirection;
            scShot.SideSpin = sm.SideSpin;
            scShot.TotalDistance = scm.TotalDistance;
            scShot.TotalSpin = 0.000f;
            //send command
            _server.BroadcastToType(JsonConvert.SerializeObject(scShot), ClientType.TortaNexNode);
        }
    }
}
