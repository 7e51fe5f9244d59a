/*
 * Swing detection hardware in use, with None as the default.
 */
namespace TortaNex.Tracking.Swing
{
    public enum SwingDetectionType
    {
        None,
        Ion2,
        Ion3
    }
}
