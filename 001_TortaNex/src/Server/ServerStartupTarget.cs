/*
 * Which server SetServerStartupStatus records a start-up status for.
 */
namespace TortaNex.Server
{
    public enum ServerStartupTarget
    {
        SocketServer,
        FileServer,
        ManagedGamesServer
    }
}
