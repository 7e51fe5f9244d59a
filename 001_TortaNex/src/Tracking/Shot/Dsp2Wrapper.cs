/*
 * Declares the native entry points, callback delegate types and struct layouts for the track
 * master DLL, plus constants for sizes and byte offsets into raw buffers the DLL fills. The caller
 * allocates unmanaged memory for the outputs, passes it as IntPtr, and copies the result back with
 * Marshal. Every struct uses sequential layout with an 8-byte pack, so the field offsets follow
 * the usual C alignment of 8-byte doubles.
 */
using System;
using System.Runtime.InteropServices;

namespace TortaNex.Tracking.Shot
{
    /// <summary>
    /// Wrapper for the track master dll - Default pack size for the track master = 8
    /// </summary>
    public class Dsp2Wrapper
    {
        public const string DLL_NAME = "torbenia_track_master.dll";
        /// <summary>
        /// Used as the Pack value on each struct below, so changing it shifts the field offsets of
        /// all of them.
        /// </summary>
        private const int STRUCT_PACK = 8;
        public const int TORBENIA_FRAME_SZ = 121;       // should not be bigger than 128
        public const int TORBENIA_FD_SZ = 120;       // should be smaller than FrameSize by some bytes
        public const int TORBENIA_BYTES_PW = 4;
        public const int TORBENIA_LOC_TEE = 0;                  // the camera is looking at the tee area     
        public const int TORBENIA_LOC_SCREEN = 1;                   // the camera is looking at the screen      
        public const int TORBENIA_NUM_EMITTERS = 10;
        public const int TORBENIA_NUM_WORDS_PER_EMITTER = 12;
        /// <summary>
        /// Property name for torbenia_get_property and torbenia_set_property, which take the name
        /// as a raw pointer.
        /// </summary>
        public const string TORBENIA_PROP_BALL_SIZE = "BALLSIZE";
        public const int MAX_EMITTERS_ON_SIDE = 3;
        public const int MAX_DETECTORS_ON_SIDE = 96;
        /// <summary>
        /// These layout offsets are byte positions into a raw buffer of TORBENIA_LAYOUT_INFO_SIZE bytes,
        /// such as the one filled by torbenia_get_physical_layout, and have to stay within that size.
        /// </summary>
        public const int TORBENIA_LAYOUT_INFO_SIZE = 7136;
        /// <summary>
        /// Consecutive offsets give region sizes: emitters 384 bytes, detectors 6144, walls 96 and
        /// hardware mask 480.
        /// </summary>
        public const int TORBENIA_LAYOUT_INFO_EMITTERS_OFFSET = 0;
        public const int TORBENIA_LAYOUT_INFO_DETECTORS_OFFSET = 384;
        public const int TORBENIA_LAYOUT_INFO_WALLS_OFFSET = 6528;
        public const int TORBENIA_LAYOUT_INFO_HW_MASK_OFFSET = 6624;
        /// <summary>
        /// The four trailing values sit 8 bytes apart, and 7128 + 8 = 7136 makes the last one end
        /// exactly at TORBENIA_LAYOUT_INFO_SIZE.
        /// </summary>
        public const int TORBENIA_LAYOUT_INFO_MAX_X_OFFSET = 7104;
        public const int TORBENIA_LAYOUT_INFO_MAX_Y_OFFSET = 7112;
        public const int TORBENIA_LAYOUT_INFO_FRAME_WIDTH_OFFSET = 7120;
        public const int TORBENIA_LAYOUT_INFO_FRAME_HEIGHT_OFFSET = 7128;

        /// <summary>
        /// Each offset is the previous offset plus the width of the previous field, giving 0, 4,
        /// 16, 28, 32 and 44; the last field's 12 bytes make 44 + 12 = 56, the total size.
        /// </summary>
        public const int VERSION_INFO_SIZE = 56;
        public const int VERSION_INFO_OFFSET_DRIVER_VERSION = 0;
        public const int VERSION_INFO_OFFSET_DRIVER_BUILD_DATE = (VERSION_INFO_OFFSET_DRIVER_VERSION + 4);
        public const int VERSION_INFO_OFFSET_DRIVER_BUILD_TIME = (VERSION_INFO_OFFSET_DRIVER_BUILD_DATE + 12);
        public const int VERSION_INFO_OFFSET_DLL_VERSION = (VERSION_INFO_OFFSET_DRIVER_BUILD_TIME + 12);
        public const int VERSION_INFO_OFFSET_DLL_BUILD_DATE = (VERSION_INFO_OFFSET_DLL_VERSION + 4);
        public const int VERSION_INFO_OFFSET_DLL_BUILD_TIME = (VERSION_INFO_OFFSET_DLL_BUILD_DATE + 12);

        /// <summary>
        /// CharSet.Unicode passes the path as a UTF-16 string, and SetLastError lets
        /// Marshal.GetLastWin32Error report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern System.IntPtr LoadLibrary(string libraryName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// The procedure name is marshalled as an ANSI string.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Returns an integer status code.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_init();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_close();

        /// <summary>
        /// Returns a raw pointer rather than a managed string, so the caller converts it, for
        /// example with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr torbenia_get_last_error();

        /// <summary>
        /// The DLL writes into outLayout, so the caller supplies a buffer of at least
        /// TORBENIA_LAYOUT_INFO_SIZE bytes.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_get_physical_layout(IntPtr outLayout);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr torbenia_get_ball_frame(int frame);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_frame_count();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr torbenia_get_version_information();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpga_reg_read(int p0);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fpga_reg_write(int p0, int p1);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_init_rings(int p0);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_start_firing_emitters(int p0);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_stop_firing_emitters();

        /// <summary>
        /// Both delegates are marshalled to function pointers for the call, and the managed caller
        /// keeps them referenced for as long as the native side may invoke them.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_find_ball(IntPtr ballInfo, IntPtr bbInfo, Callback_int cb0, Callback_Void cb1);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_stop_looking();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_ball_info(IntPtr ballInfo);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_bounce_back_info(IntPtr bbInfo);

        /// <summary>
        /// Takes a window handle and a uint, together with four integer arguments.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_trigger_on_hits(IntPtr hWnd, uint uInt, int i0, int i1, int i2, int i3);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_stop_trigger();

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_trigger_frame(IntPtr p0);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_read_frame(int p0, IntPtr p1, int p2, int p3);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_do_masks(int p0, IntPtr p1, int p2);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_look_for_ball(IntPtr hWnd, uint ap, uint bp);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void set_ctrl_reg(uint p0, uint p1, uint p2);

        /// <summary>
        /// Takes raw function pointers, so the caller creates them with
        /// Marshal.GetFunctionPointerForDelegate and keeps the source delegates alive.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_look_for_ball_wcb(IntPtr sf_cb, IntPtr bbf_cb);

        /// <summary>
        /// The enum comes back by value as its int-sized underlying type.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern FBS torbenia_get_find_ball_state();

        /// <summary>
        /// The property name is passed as a raw pointer, so the caller marshals the string, for
        /// example TORBENIA_PROP_BALL_SIZE, and frees it.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_property(IntPtr prop, ref float val);

        /// <summary>
        /// Unlike torbenia_get_property, the value goes in by value.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_set_property(IntPtr prop, float val);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_get_logs();

        // Delegates used for the native ball finding callbacks
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Callback_Void_Int32(Int32 p0);

        /// <summary>
        /// Cdecl matches the calling convention the DLL uses to invoke the pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Callback_Void();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Callback_int();

        /// <summary>
        /// With Pack 8 the two ints take offsets 0 and 4 and the doubles 8 and 16, so the struct is
        /// 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct WSZ
        {
            public int num_em;
            public int num_dt;
            public double dt_spacing;
            public double dist_1st_dt;
        }

        /// <summary>
        /// Two doubles, 16 bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct DFL
        {
            public double dx;
            public double dy;
        }

        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct EFL
        {
            public double ex;
            public double ey;
            public double ecx;
            public double ecy;
        }

        /// <summary>
        /// Values are fixed at 0 to 3 to match the integer the native function returns.
        /// </summary>
        public enum FBS
        {
            FBS_NONE = 0,
            FBS_WF_TEE = 1,
            FBS_WF_SCREEN = 2,
            FBS_WF_BB = 3
        }

        /// <summary>
        /// The five leading doubles fill bytes 0 to 39, backspin takes 40 to 43, and 4 padding
        /// bytes push tee_x to 48, giving an 80-byte struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct TORBENIA_BALL_INFO
        {
            public double pos_screen_x;
            public double pos_screen_y;
            public double vel_x;
            public double vel_y;
            public double vel_z;
            public int backspin;
            public double tee_x;
            public double tee_y;
            public double screen_x;
            public double screen_y;
        }

        /// <summary>
        /// hookslice is followed by 4 padding bytes, so rebound_x starts at 8 and the struct is 40
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct TORBENIA_BB_INFO
        {
            public int hookslice;
            public double rebound_x;
            public double rebound_y;
            public double time_from_tee_to_screen;
            public double time_from_screen_to_rebound;
        }
    }
}
