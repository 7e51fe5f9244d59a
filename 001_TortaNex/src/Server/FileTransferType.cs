/*
 * Kind of file sent; BroadcastFile uses Standard when none is given.
 */
namespace TortaNex.Server
{
    public enum FileTransferType
    {
        Standard,
        SwingViewer
    }
}
