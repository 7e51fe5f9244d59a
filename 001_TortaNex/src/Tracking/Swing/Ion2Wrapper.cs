using System;
using System.Runtime.InteropServices;

namespace TortaNex.Tracking.Swing
{
    /// <summary>
    /// Declarations and wrapper methods for the Ion2 camera hardware and drivers.
    /// </summary>
    public static partial class Ion2Wrapper
    {
        /// <summary>
        /// Initializes the ion2 camera with the specified <paramref name="parameters"/>.
        /// </summary>
        /// <param name="parameters">
        /// A blittable <see cref="UnmanagedType.Struct"/> containing the parameters to initialize the camera.
        /// </param>
        /// <returns>An error code, or 0 for no errors.</returns>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Initialize(InitializeParams parameters);

        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ShotDetected(ShotDetectedParams shotInfo);

        /// <summary>
        /// Destroys and shuts down the ion2 camera.
        /// </summary>
        /// <returns>An error code, or 0 for no errors.</returns>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Destroy();


        /// <summary>
        /// Determines if the ion2 camera is waiting for a shot.
        /// </summary>
        /// <returns>True if the ion2 is waiting for a shot, false otherwise.</returns>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 IsWaitingForShot();


        /// <summary>
        /// Determines if the ball is ready.  The ball is ready when it is read by a
        /// photo-eye and the camera sees the ball.
        /// </summary>
        /// <returns>True if the ball is ready, false otherwise.</returns>
        /// <remarks>If the camera does not see the ball, but the ball is in the range of the camera 
        /// photo-eye, the application should ask golfer to take ball out and place it back in range.
        /// The camera is limited in the way it can detect ball readiness and both the ball photo-eye
        /// and camera need to be in agreement. The exception 
        /// to this is when the ion2 is used in putting mode, since there is no camera in use in this mode.
        ///
        /// Return value will be:
        ///	-1	-	Error condition, check error strings    <br />
        ///	0	-	Ball not ready                          <br />
        ///	1	-	Ball ready to hit                       <br />
        ///	2	-	Multiple balls detected                 <br />
        /// </remarks>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 IsBallReady();

        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetBallLocationX();


        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetBallLocationY();


        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetBallLocationZ();


        /// <summary>
        /// The handler multiplies this value by 12 before storing it as CenterlineOffsetFromTee.
        /// </summary>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern float GetTargetLineOffset();


        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 DisableBallAutoDetect();


        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableBallAutoDetect();


        //////////////////////////////////////////
        // PUTTING METHODS
        //////////////////////////////////////////

        /// <summary>
        /// Initializes ion2 for putting mode.
        /// </summary>
        /// <returns>An error code, or 0 for no errors.
        /// The ion2 camera however still initializes for normal shots, while also enabling
        /// the putting callback. You will not get spin data, but you will get club head speed,
        /// club head face, and ball speed and direction. <br/>
        /// <br/>
        /// Possible return values: <br/>
        /// 
        /// IION2LIB_ERROR_INITIALIZE   (-1201)  Error connecting to the ion2 camera <br/>
        /// IION2LIB_ERROR_OCV          (-1202)  Ion2 was not correctly calibrated <br/>
        /// IION2LIB_ERROR_SYSTEM       (-1203)  System check error, most likely another program is running <br/>
        /// IION2LIB_ERROR_VC6RUNTIME   (-1204) Visual C6 runtime not installed <br/>
        /// IION2LIB_ERROR_PARAMETER    (-1205) <br/>
        /// IION2LIB_ERROR_STANDALONE   (-1206) <br/>
        /// IION2LIB_ERROR_NOT_OEM      (-1207) Check ion2 hardware dongle <br/>
        /// IION2LIB_ERROR_DIRECTX      (-1208) Issues with directx <br/>
        /// IION2LIB_ERROR_SENSOR_INIT  (-1209) <br/>
        /// IION2LIB_ERROR_CALIBRATION  (-1210) <br/>
        /// IION2LIB_ERROR_TIME         (-1211) <br/>
        /// IION2LIB_ERROR_TIMER        (-1212) <br/>
        /// IION2LIB_ERROR_TEMPERATURE  (-1213) <br/>
        /// IION2LIB_ERROR_REQUIREMENTS (-1214) <br/>
        /// IION2LIB_ERROR_SENSOR_UPDATE(-1215) <br/>
        /// IION2LIB_ERROR_LAUNCHNET    (-1216) <br/>
        /// IION2LIB_ERROR_BIOS         (-1217) <br/>
        ///
        /// </returns>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 IONPuttingInitialize(IONPuttingInitializeParams initParams);

        /// <summary>
        /// Takes the same three shot values as TriggerEmptyData on the handler.
        /// </summary>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 TriggerIONPuttingData(float launchDirection, float launchAngle, float ballSpeed);

        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 DisableIONPuttingCam();

        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableIONPuttingCamLeft();

        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableIONPuttingCamRight();


        //////////////////////////////////////////
        // CSpinCam rightOrLeftCamType methods
        //////////////////////////////////////////

        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableSpinCamLeft();


        /// <summary>
        /// The handler calls this or EnableSpinCamLeft after each successful Initialize, through
        /// SetGolferHand.
        /// </summary>
        [DllImport("mod-NorvoDor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableSpinCamRight();
    }
}
