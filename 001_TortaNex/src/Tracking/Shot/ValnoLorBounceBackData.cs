/*
 * Exposes one bounce-back reading from the native TORBENIA_BB_INFO struct through IBounceBackData,
 * with one read-only property for each struct field.
 */
namespace TortaNex.Tracking.Shot
{
    internal sealed class ValnoLorBounceBackData : IBounceBackData
    {
        private ValnoLorWrapper.TORBENIA_BB_INFO _hwBBInfo;

        /// <summary>
        /// The struct's hookslice int is passed through unchanged, with no mapping to another type.
        /// </summary>
        public int HookSlice => _hwBBInfo.hookslice;

        public double ReboundX => _hwBBInfo.rebound_x;

        public double ReboundY => _hwBBInfo.rebound_y;

        public double TimeFromScreenToRebound => _hwBBInfo.time_from_screen_to_rebound;

        public double TimeFromTeeToScreen => _hwBBInfo.time_from_tee_to_screen;

        internal ValnoLorBounceBackData(ValnoLorWrapper.TORBENIA_BB_INFO hwBBInfo)
        {
            _hwBBInfo = hwBBInfo;
        }

        public IBounceBackData Clone()
        {
            return new ValnoLorBounceBackData(_hwBBInfo);
        }
    }
}
