/*
 * Plain data classes for shot messages, serialized with Newtonsoft.Json: club angles and speed,
 * ball launch and spin values wrapped in a message tagged "SetBallData", and a bare "SendShot"
 * message.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Net.Sockets;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace TortaNex.E6Connect {
    #region Socket Shot Messages
    [Serializable]
    class ClubDataClass
    {
        [JsonProperty] public float ClubAngleFace;
        [JsonProperty] public float ClubAnglePath;
        [JsonProperty] public float ClubHeadSpeed;
    }

    [Serializable]
    class BallDataMessage
    {
        [JsonProperty] public BallDataClass BallData;
        /// <summary>
        /// The field initializer gives every new instance this Type string, which is serialized
        /// next to BallData.
        /// </summary>
        [JsonProperty] public string Type = "SetBallData";

        public BallDataMessage()
        {
            // A new message serializes with zeroed ball fields instead of a null BallData.
            BallData = new BallDataClass();
        }
    }

    [Serializable]
    class BallDataClass
    {
        [JsonProperty] public float LaunchAngle;
        [JsonProperty] public float LaunchDirection;
        [JsonProperty] public float BallSpeed;
        [JsonProperty] public float BackSpin;
        [JsonProperty] public float SideSpin;
        [JsonProperty] public float SpinAxis;
        [JsonProperty] public float TotalSpin;
    }

    [Serializable]
    class SendShotMessage
    {
        /// <summary>
        /// Newtonsoft serializes public fields by default, so Type is included without a
        /// JsonProperty attribute.
        /// </summary>
        public string Type = "SendShot";
    }
    #endregion
}
