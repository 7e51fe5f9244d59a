/*
 * Read-only rebound position, HookSlice value and two timing legs, copied through Clone.
 */
namespace TortaNex.Tracking.Shot
{
    public interface IBounceBackData
    {
        int HookSlice { get; }

        double ReboundX { get; }
        
        double ReboundY { get; }
        
        double TimeFromScreenToRebound { get; }

        double TimeFromTeeToScreen { get; }

        IBounceBackData Clone();
    }
}
