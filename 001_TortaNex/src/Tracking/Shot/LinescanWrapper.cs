/*
 * Declares the managed entry points into a native tracking library for P/Invoke. Every import
 * except the kernel32 one loads the library from one fixed absolute path and uses the Cdecl
 * calling convention. The enums and the two structs are the values and layouts exchanged with that
 * library, so their numbers and field order must match the native side exactly. Calls are static
 * and hold no managed state between them.
 */
using System;
using System.Runtime.InteropServices;

namespace TortaNex.Tracking.Shot
{
    public class LinescanWrapper
    {
        /// <summary>
        /// CharSet.Unicode makes the runtime bind the wide-character export of SetDllDirectory.
        /// SetLastError lets a false return be followed by Marshal.GetLastWin32Error to read the
        /// failure code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetDllDirectory")]
        public static extern bool SetDLLDirectory(
            string lpPathName);

        /// <summary>
        /// An absolute path makes loading this library independent of the DLL search path.
        /// </summary>
        private const string DLL_NAME = @"C:\Windows\SysWOW64\picosight.dll";
        /// <summary>
        /// Both structs below hold three 4-byte fields, so packing at 8 adds no padding and each is
        /// 12 bytes.
        /// </summary>
        private const int STRUCT_PACK = 8;

        /// <summary>
        /// These numbers cross the native boundary as plain integers, so changing them changes what
        /// the library receives.
        /// </summary>
        public enum SPORTS
        {
            SPORT_HOCKEY = 0,
            SPORT_BASEBALL = 1,
            SPORT_GOLF = 2,
            SPORT_FOOTBALL = 3,
            SPORT_BASKETBALL = 4,
            SPORT_SOCCER = 5,
            SPORT_OTHER = 6
        };

        /// <summary>
        /// The values are not consecutive; only 0 and 3 are named here.
        /// </summary>
        public enum TRACK_MODES
        {
            TM_NORMAL = 0,
            TM_REBOUND = 3
        };

        public enum GAME
        {
            ZOMBIE = 1,
            BASEBALL = 2,
            SOCCER = 3,
            BASKETBALL = 4,
            FOOTBALL = 5,
            BOCCE = 6,
            DESCRUCTION = 7,
            IHC = 8,
            CIRCUS = 9,
            HOCKEY = 10
        };

        public enum HANDEDNESS
        {
            HAND_RIGHT = 0,
            HAND_LEFT = 1
        };

        public enum CamState
        {
            CAM_ERROR = 0,
            IDLE = 1,
            TRACKING = 2,
            BUSY = 3
        };

        public enum EventTypes
        {
            NO_EVENT = 0,
            VALID_EVENT = 1,
            EVENT_ERROR = 2,
            EVENT_P1 = 3,
            EVENT_P2 = 4,
            EVENT_BUSY = 5
        };

        public enum GOLFCLUB
        {
            CLUB_1W = 1,
            CLUB_2W = 2,
            CLUB_3W = 3,
            CLUB_4W = 4,
            CLUB_5W = 5,
            CLUB_1I = 6,
            CLUB_2I = 7,
            CLUB_3I = 8,
            CLUB_4I = 9,
            CLUB_5I = 10,
            CLUB_6I = 11,
            CLUB_7I = 12,
            CLUB_8I = 13,
            CLUB_9I = 14,
            CLUB_PW = 15,
            CLUB_SW = 16,
            CLUB_LW = 17,
            CLUB_PUTTER = 18,
        };

        public enum PLAYERPROFILE
        {
            PPT_GOLFCLUB = 1,
            PPT_HANDEDNESS = 2
        };

        /// <summary>
        /// Sequential layout keeps X, Y, Z in declaration order, matching how the native return
        /// value is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct Coords3D
        {
            public int X;
            public int Y;
            public int Z;
        }

        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct Vector3D
        {
            public float X;
            public float Y;
            public float Z;
        };

        /// <summary>
        /// MarshalAs I4 sends the enum as a 32-bit integer. The bool return is read with the
        /// default four-byte BOOL marshaling.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitializeCameras([MarshalAs(UnmanagedType.I4)] TRACK_MODES tmMode, SPORTS spSport);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetGame([MarshalAs(UnmanagedType.I4)] GAME game);

        /// <summary>
        /// The path goes across as a raw pointer, so the caller must allocate the native memory,
        /// keep it alive for the call and free it afterwards.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetGameSettingsPath(nint sPath);

        /// <summary>
        /// Only the pointer is passed; the caller owns and sizes the buffer behind it.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetErrorMessage(nint sMessage);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearBuffer();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint CheckForEvent();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern CamState GetCameraState();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetTrackingMode();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RestartCameras();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopCameras();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern float GetSpeed();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern float GetHAngle();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern float GetVAngle();

        /// <summary>
        /// The struct is returned by value and copied into a managed Vector3D using the layout
        /// declared above.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern Vector3D GetVelocityVector();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern Coords3D GetP1Position();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern Coords3D GetP2Position();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern Coords3D GetScreenPosition();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetScreenHeight();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetScreenWidth();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSideSpin();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBackSpin();

        /// <summary>
        /// The bool argument is marshaled as a four-byte BOOL by default.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPuttMode(bool bEnabled);

        /// <summary>
        /// CharSet.Unicode with LPTStr sends the string as a null-terminated UTF-16 buffer. The
        /// value is always text, whichever PLAYERPROFILE is chosen.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetPlayerProfile(PLAYERPROFILE pptProfile, 
                                                     [MarshalAs(UnmanagedType.LPTStr)] string dwValue);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetP1Alignment();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetP2Alignment();
    }
}
