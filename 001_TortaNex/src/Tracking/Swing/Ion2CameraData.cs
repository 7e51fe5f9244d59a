/*
 * Wraps one native spin callback record behind the ICameraData interface. Most properties return
 * the stored struct's fields unchanged. Only the spin validity flag and the club type are
 * translated.
 */
namespace TortaNex.Tracking.Swing
{
    internal class Ion2CameraData : ICameraData
    {
        /* internal data of hw camera data */
        internal Ion2Wrapper.CameraSpinCallbackData HwCamData;

        public bool SpinDataIsValid
        {
            // Spin data counts as valid when the native spin calculation did not time out, so the
            // stored flag is inverted here.
            get { return !HwCamData.m_cameraSpinCalculationTimedOut; }
        }

        public float BackSpin
        {
            get { return HwCamData.m_backspin; }            
        }

        public float SideSpin
        {
            get { return HwCamData.m_sidespin; }
        }

        public bool ClubDataIsValid
        {
            get { return HwCamData.m_clubDataIsValid; }
        }

        public float ClubHeadSpeed
        {
            get { return HwCamData.m_clubheadSpeed; }
        }

        public float ClubFaceAngle
        {
            get { return HwCamData.m_clubfaceAngle; }
        }
        public float ClubPathAngle
        {
            get { return HwCamData.m_clubpathAngle; }
        }

        public CameraClubType ClubType
        {
            get {
                // Only kWood maps to Driver; kHybrid, kIron and kPutter all report Iron.
                return ((HwCamData.m_clubType == Ion2Wrapper.ClubTypeEnum.kWood) ? CameraClubType.Driver : CameraClubType.Iron);
            }
        }

        internal Ion2CameraData(Ion2Wrapper.CameraSpinCallbackData hwCamData)
        {
            HwCamData = hwCamData;
        }

        public ICameraData Clone()
        {
            // The struct is passed by value, so the clone holds its own copy of the record.
            return new Ion2CameraData(HwCamData);
        }
    }
}
