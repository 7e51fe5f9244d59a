/*
 * Declares the interop layer for the native camera library. It holds struct layouts and callback
 * delegate types that must match the native definitions field by field, club enums whose numeric
 * values cross the boundary, and three imported functions. Structs use sequential layout with
 * shared packing. Callbacks use StdCall, and the imports use Cdecl.
 */
using System;
using System.Runtime.InteropServices;

namespace TortaNex.Tracking.Swing
{
    public static partial class Ion2Wrapper
    {
        const string DLL_NAME = "torbenia_cam_master.dll";

		/// <summary>
		/// Every struct below uses this packing; changing it moves field offsets away from the
		/// native layout.
		/// </summary>
		public const int STRUCT_PACK = 8;

        /********** PARAMETER STRUCTURES **********/
        /* Struct that is used for initializing the camera system for spin */
		[StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct InitializeParams
        {
            /// <summary>
            /// The callback is held as a raw pointer, so the caller converts a delegate itself and
            /// must keep that delegate referenced while native code may call it.
            /// </summary>
            public IntPtr m_spinCallback; 
        } /* end of struct InitializeParams */


        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct CameraSpinCallbackData
        {
            /// <summary>
            /// Without a MarshalAs attribute a bool field marshals as a four-byte Win32 BOOL, which
            /// sets the offsets of the floats that follow.
            /// </summary>
            public bool m_cameraSpinCalculationTimedOut; 
            public float m_backspin;
            public float m_sidespin;
            public float m_riflespin;
            public bool m_clubDataIsValid;
            public float m_clubheadSpeed;
            public float m_clubfaceAngle;
            public float m_clubpathAngle;
	        public ClubTypeEnum m_clubType;
        };

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int CameraSpinCallback(CameraSpinCallbackData callbackData);


		/* Struct that is used for ShotDetected */
		[StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct ShotDetectedParams
        {
            public int shotID;
            public float launchAngleFromTracks;
            public float ballMPHFromTracks;
        } /* end of struct ShotDetectedParams */


        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct CameraThreadParameters
        {
            public int m_width;
            public int m_height;
            /// <summary>
            /// Without a MarshalAs attribute this delegate field is still marshaled as a function
            /// pointer by default.
            /// </summary>
            public CameraSpinCallback m_spinCallback;
        }
		

        public enum ClubTypeEnum
        {
            /// <summary>
            /// Only the numeric values cross the boundary, so they must stay in step with the
            /// native enum.
            /// </summary>
            kWood = 0,
            kHybrid = 1,
            kIron = 2,
            kPutter = 3
        }

        public enum CurrentClubSelectionEnum
        {
            kClubDisabled = 0,
            kClubDriver = 1,		
            kClub3Wood = 2,			
            kClub5Wood = 3,			
            kClub3Iron = 4,			
            kClub4Iron = 5,			
            kClub5Iron = 6,			
            kClub6Iron = 7,			
            kClub7Iron = 8,			
            kClub8Iron = 9,			
            kClub9Iron = 10,			
            kClubPWedge = 11,			
            kClubSWedge = 12,		
            kClubLWedge = 13,
            kClubPutter = 14
        }

        /* IONPutting Structs for putting version */
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct IONPuttingInitializeParams
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public IONPuttingCallback m_puttingCallback;
        }

        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct IONPuttingCallbackData
        {
            public float m_ballAngle;
            public float m_ballSpeedMPH;
            public ClubTypeEnum m_clubType;
        }

         [UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int IONPuttingCallback(IONPuttingCallbackData callbackData);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool HasBallDetection();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetCurrentClub( CurrentClubSelectionEnum sel);

        /// <summary>
        /// The result is a pointer rather than a string, so the caller reads the text itself, for
        /// example with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetErrorString(int error);

    }
}
