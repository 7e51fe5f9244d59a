/*
 * Ion putting setting, choosing All, Short or Off.
 */
namespace TortaNex.Tracking.Swing
{
    public enum IonPuttingModeType
    {
        All,
        Short,
        Off
    }
}
