using System;
using System.Runtime.InteropServices;

namespace TortaNex.Tracking.Shot
{
    /// <summary>
    /// Class dubbed to house all the data types and function exports for interaction with the valnolor.dll library
    /// </summary>
    public class ValnoLorWrapper
    {
        // Private as should not be accessed elsewhere in the code
        private const string DLL_NAME = "valnolor.dll";

        /// <summary>
        /// Alignment for every marshalled struct below. It has to match the native library's
        /// packing, or the fields after an int would be read from the wrong offsets.
        /// </summary>
        private const int STRUCT_PACK = 8;

        // -------------
        // Export
        // -------------

        /// <summary>
        /// Initializes the torbenia library
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_init();

        /// <summary>
        /// Closes the torbenia library
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_close();

        /// <summary>
        /// Returns a pointer to the last error message in the torbenia library
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr torbenia_get_last_error();

        /// <summary>
        /// Reads the geometric layout of the detector frame
        /// </summary>
        /// <param name="outLayout">Pointer to the memory where the layout will be written</param>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_get_physical_layout(IntPtr outLayout);

        /// <summary>
        /// Gets the ball frame for the given frame index
        ///=-1 = last frame found
        /// </summary>
        /// <param name="frame">A zero-based index indicating the most recent frame to return</param>
        /// <returns>A pointer to the frame data</returns>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr torbenia_get_ball_frame(int frame);

        /// <summary>
        /// Gets the number of ball frames found
        /// </summary>
        /// <returns>A non-negative count of frames returned</returns>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_frame_count();

        /// <summary>
        /// Copies the version information into an allocated string giving . . . identifying . . . information
        /// </summary>
        /// <returns>Buffer memory pointer containing a string of the structure:
        /// driver_version:%i;driver date:%s;driver time:%s;dll version:%i;dll date:%s;dll time:%s
        /// "driver_version" is a 4-bit integer
        /// "driver date" and "dll date" is the driver/dll build date in the form: &lt;month name&gt; &lt;dd&gt; &lt;yyyy&gt;
        /// "(driver|dll) time" is the driver/dll build time in the form: hh:mm:ss
        /// "dll version" is a 32-bit integer
        /// </returns>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr torbenia_get_version_information();

        // -------------
        // Private
        // -------------

        /// <summary>
        /// Read the given FPGA register
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int fpga_reg_read(int p0);

        /// <summary>
        /// Write the given FPGA register with the supplied data
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void fpga_reg_write(int p0, int p1);
        /// <summary>
        /// Initializes the expose and masked data rings and update locations
        /// </summary>
        /// <param name="p0">Indicator whether the tee or screen frame</param>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_init_rings(int p0);
        /// <summary>
        /// Starts the detector emitters firing
        /// </summary>
        /// <param name="p0">What image data is desired. Please use the following constants:<br/>
        /// TORBENIA_LOC_TEE for tee frame data emitters<br/>
        /// TORBENIA_LOC_SCREEN for screen frame data emitters
        /// </param>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_start_firing_emitters(int p0);

        /// <summary>
        /// Stop all op-amp detector emitters
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_stop_firing_emitters();
        /// <summary>
        /// Find the TORBENIA ball at the given tee or screen
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_find_ball(IntPtr ballInfo, IntPtr bbInfo, Callback_int cb0, Callback_Void cb1);

        /// <summary>
        /// Stop the ball finder
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_stop_looking();

        /// <summary>
        /// Returns a pointer to the identifying information for the teed ball
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_ball_info(IntPtr ballInfo);

        /// <summary>
        /// Returns a pointer to the identifying information for the ball to hit the bounce back
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_bounce_back_info(IntPtr bbInfo);

        /// <summary>
        /// Sets up an emitter based trigger and sends a message when a detection occurs
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_trigger_on_hits(IntPtr hWnd, uint uInt, int i0, int i1, int i2, int i3);

        /// <summary>
        /// Stops trigger based on emitter hits
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_stop_trigger();

        /// <summary>
        /// Returns pointer to data indicating which emitters were detected, and when
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_trigger_frame(IntPtr p0);

        /// <summary>
        /// Frame read, mask, ball search and control register exports. Their parameters carry only
        /// positional names, so any call has to follow the native signatures exactly.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_read_frame(int p0, IntPtr p1, int p2, int p3);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_do_masks(int p0, IntPtr p1, int p2);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_look_for_ball(IntPtr hWnd, uint ap, uint bp);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void set_ctrl_reg(uint p0, uint p1, uint p2);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_look_for_ball_wcb(IntPtr sf_cb, IntPtr bbf_cb);

        /// <summary>
        /// Returns the finder's state as the FBS enum. Its values must stay in step with the native
        /// numbering.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern FBS torbenia_get_find_ball_state();


        // -------------
        // Properties
        // -------------

        /// <summary>
        /// Gets device properties set via TORBENIA_SET_PROPERTY
        /// </summary>
        /// <param name="prop">The property to query. Please use one of the available properties constants</param>
        /// <param name="val">The value to be returned</param>
        /// <returns>The number of properties</returns>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_get_property(IntPtr prop, ref float val);

        /// <summary>
        /// Sets device properties.
        /// Almost no error checking of properties is done here.
        /// </summary>
        /// <param name="prop">The property to set. Please use on of the available property constants</param>
        /// <param name="val">The value of the property to set</param>
        /// <returns>The number of properties</returns>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int torbenia_set_property(IntPtr prop, float val);

        /// <summary>
        /// Gets the message logs from valnolor and prints them to the torbenia project output window
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void torbenia_get_logs();

        // -------------

        public const int TORBENIA_FRAME_SZ = 121;
        /// <summary>
        /// One less than TORBENIA_FRAME_SZ.
        /// </summary>
        public const int TORBENIA_FD_SZ = 120;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Callback_Void();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Callback_Void_Int32(int p0);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Callback_int();

        /// <summary>
        /// Bytes per word. With TORBENIA_NUM_WORDS_PER_EMITTER that gives 4 * 12 = 48 bytes per emitter.
        /// </summary>
        public const int TORBENIA_BYTES_PW = 4;

        // Locations of tracking information to be sent to torbenia_read_data ()
        public const int TORBENIA_LOC_TEE = 0;
        /// <summary>
        /// Passed as the location argument to torbenia_init_rings and torbenia_start_firing_emitters to
        /// choose the tee or the screen frame.
        /// </summary>
        public const int TORBENIA_LOC_SCREEN = 1;

        // Hard-coded on the dsp
        public const int TORBENIA_NUM_EMITTERS = 10;     // 2 * NUM_EM, 
        /// <summary>
        /// These have to agree with the values fixed on the DSP side, or buffers sized from them
        /// will not line up with the hardware data.
        /// </summary>
        public const int TORBENIA_NUM_WORDS_PER_EMITTER = 12;

        // Property value constants
        public const string TORBENIA_PROP_BALL_SIZE = "BALLSIZE";

        // Layout information structure size (Tee and Screen)
        public const int MAX_EMITTERS_ON_SIDE = 3;
        public const int MAX_DETECTORS_ON_SIDE = 96;
        /// <summary>
        /// Total byte size of the layout block that torbenia_get_physical_layout writes. The buffer
        /// handed to it must be at least this large.
        /// </summary>
        public const int TORBENIA_LAYOUT_INFO_SIZE = 7136;

        // Layout information structure offsets
        public const int TORBENIA_LAYOUT_INFO_EMITTERS_OFFSET = 0;
        /// <summary>
        /// Each offset is a byte position inside that block. The emitter area runs from 0 to 384,
        /// and the detector area from 384 to 6528, which is 6144 bytes.
        /// </summary>
        public const int TORBENIA_LAYOUT_INFO_DETECTORS_OFFSET = 384;
        public const int TORBENIA_LAYOUT_INFO_WALLS_OFFSET = 6528;
        public const int TORBENIA_LAYOUT_INFO_HW_MASK_OFFSET = 6624;
        /// <summary>
        /// The four trailing values sit 8 bytes apart, from 7104 to 7128, and the last one ends at
        /// 7136, the block size.
        /// </summary>
        public const int TORBENIA_LAYOUT_INFO_MAX_X_OFFSET = 7104;
        public const int TORBENIA_LAYOUT_INFO_MAX_Y_OFFSET = 7112;
        public const int TORBENIA_LAYOUT_INFO_FRAME_WIDTH_OFFSET = 7120;
        public const int TORBENIA_LAYOUT_INFO_FRAME_HEIGHT_OFFSET = 7128;

        // Version information structure size
        public const int VERSION_INFO_SIZE = 56;

        // Version information structure offsets
        public const int VERSION_INFO_OFFSET_DRIVER_VERSION = 0;
        /// <summary>
        /// Offsets into the 56-byte version block. The date and time fields are 12 bytes each, for
        /// example 4 to 16 and 16 to 28, and the last time field ends at 44 + 12 = 56.
        /// </summary>
        public const int VERSION_INFO_OFFSET_DRIVER_BUILD_DATE = 4;
        public const int VERSION_INFO_OFFSET_DRIVER_BUILD_TIME = 16;
        public const int VERSION_INFO_OFFSET_DLL_VERSION = 28;
        public const int VERSION_INFO_OFFSET_DLL_BUILD_DATE = 32;
        public const int VERSION_INFO_OFFSET_DLL_BUILD_TIME = 44;

        /// <summary>
        /// Find-ball state. The numeric values must match what torbenia_get_find_ball_state returns.
        /// </summary>
        public enum FBS
        {
            FBS_NONE = 0,
            FBS_WF_TEE = 1,
            FBS_WF_SCREEN = 2,
            FBS_WF_BB = 3,
        }

        /// <summary>
        /// Data returned by torbenia_find_ball
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct TORBENIA_BALL_INFO
        {
            /// <summary>
            /// The field order and types define the native layout. Because of the 8-byte packing,
            /// the int backspin is followed by 4 bytes of padding before tee_x.
            /// </summary>
            public double pos_screen_x;     // Position point on Screen Structura (X axis)
            public double pos_screen_y;     // Position point on Screen Structura (Y axis)
            public double vel_x;            // Velocity for x-axis
            public double vel_y;            // Velocity for y-axis
            public double vel_z;            // Velocity for z-axis
            public int backspin;            // Calculated Backspin
            public double tee_x;            // Possition point on Tee Structura (X axis)
            public double tee_y;            // Position point on Tee Structura (Y axis)
            public double screen_x;
            public double screen_y;
        }

        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct TORBENIA_BB_INFO
        {
            /// <summary>
            /// The int comes first, so 4 bytes of padding sit before rebound_x under the 8-byte
            /// packing. The order must not change.
            /// </summary>
            public int hookslice;                   // Hook or Slice flag
            public double rebound_x;                // Position of Rebound (X axis)
            public double rebound_y;                // Position of Rebound (Y axis)
            public double time_from_tee_to_screen;  // Time stamp from leaving the tee to the screen
            public double time_from_screen_to_rebound;   // Time stamp from the screen to the rebound
        }

        /// <summary>
        /// Sequential layout mirroring a native struct. The field order and types have to stay as
        /// they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct EFL
        {
            public double ex;
            public double ey;
            public double ecx;
            public double ecy;
        }

        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct DFL
        {
            public double dx;
            public double dy;
        }

        /// <summary>
        /// The two ints fill 8 bytes, so the doubles that follow need no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = STRUCT_PACK)]
        public struct WSZ
        {
            public int num_em;
            public int num_dt;
            public double dt_spacing;
            public double dist_1st_dt;
        }
    }
}
