/*
 * Contract for one connected peer of the socket server, holding its identity, game and type, node,
 * network stream, ping counters, file-transfer readiness, game session and encryption settings.
 * All properties except IsConnected and MinConnectionAllowedVersion are settable, so callers can
 * update a client in place. AllowEncryption and AllowConnection answer whether each is permitted.
 */
using System.Net.Sockets;
using TortaNex.Config;
using TortaNex.Handlers;

namespace TortaNex.Server
{
    public interface IClient
    {
        string IpAddress { get; set; }
        int ClientId { get; set; }
        int GameId { get; set; }

        GameType GameType { get; set; }

        ClientType Type { get; set; }

        string MinConnectionAllowedVersion { get; }

        TortaNexNode Node { get; set; }

        NetworkStream Stream { get; set; }

        int PingCounter { get; set; }

        int PingCounterMax { get; set; }

        int PingSleepTimer { get; set; }

        int FileServerClientId { get; set; }

        bool ReadyForFile { get; set; }

        bool MessageSent { get; set; }

        GameSession GameSession { get; set; }

        string SessionKey { get; set; }

        MessageEncrypt MessageEncrypt { get; set; }

        bool UseEncryption { get; set; }

        bool UseIonVideoPlayback { get; set; }

        bool IsConnected { get; }

        bool AllowEncryption();

        bool AllowConnection();
    }
}
