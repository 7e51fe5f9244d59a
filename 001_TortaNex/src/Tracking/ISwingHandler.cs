/*
 * Internal, disposable swing handler contract that exposes read-only state flags and the tee
 * centreline offset.
 */
using System;

namespace TortaNex.Tracking
{
    interface ISwingHandler : IDisposable
    {
        bool AllowShots         { get; }
        float CenterlineOffsetFromTee { get;  }
        bool IsArmed            { get; }
        bool IsCameraAvailable  { get; }
        bool IsInIonPuttingMode { get; }
        bool IsInitialized      { get; }
        bool IsInSimulationMode { get; }
        bool IsWaitingForShot   { get; }
        bool RightHandedPlayer  { get; }

        /// <summary>
        /// ShotDetected and TriggerEmptyData take the same launch direction, angle and speed, while
        /// GetSpinData returns a float from angle and speed alone.
        /// </summary>
        void ShotDetected(float launchDirection, float launchAngle, float ballSpeed);

        void TriggerEmptyData(float launchDirection, float launchAngle, float ballSpeed);

        float GetSpinData(float launchAngle, float ballSpeed);

    }
}
