/*
 * Camera controller error codes with explicit values: 0 means no error, 1 to 7 name specific
 * failures, and UNKNOWN_ERROR is 99.
 */
namespace TortaNex.Tracking
{
    public enum TorbeniaIonCamControllerErrorCode
    {
        NO_ERROR                = 0,
        CAMERA_INIT_ERROR       = 1,
        NO_CAMERA_ERROR         = 2,
        NOT_INITIALIZED_ERROR   = 3,
        FRAMEBUFFER_NOT_ENABLED = 4,
        MEASUREMENT_FAILED      = 5,
        MISSING_CALIBRATION     = 6,
        PUTTER_NOT_SUPPORTED    = 7,
        UNKNOWN_ERROR           = 99,
    }
}
