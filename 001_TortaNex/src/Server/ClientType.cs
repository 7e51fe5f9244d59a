/*
 * Kinds of connected peer; BroadcastToType targets one kind, and None is the zero default.
 */
namespace TortaNex.Server
{
    public enum ClientType
    {
        None,
        Game,
        SwingTracker,
        GCSSimGlue,
        TortaNexInterface,
        TortaNexNode,
        LaunchMonitor,
        BMSimSide,
        FSUpdater,
        Hardware,
        HealthMonitor,
        FSOS
    }
}
