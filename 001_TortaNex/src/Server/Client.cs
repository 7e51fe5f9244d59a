using TortaNex.Config;
using TortaNex.Handlers;
using System.Net.Sockets;

namespace TortaNex.Server;

/// <summary>
/// Client class object containing overall session info and client type (display or game program)
/// </summary>
public class Client(TcpClient client, int clientID, ClientType type) : IClient
{    /// <inheritdoc/>
    public string IpAddress { get; set; }

    /// <inheritdoc/>
    public int ClientId { get; set; } = clientID;

    /// <inheritdoc/>
    public int GameId { get; set; }

    /// <inheritdoc/>
    public GameType GameType { get; set; }

    /// <inheritdoc/>
    public ClientType Type { get; set; } = type;

    private readonly TcpClient _client = client;

    private TortaNexNode _node;

    /// <inheritdoc/>
    public TortaNexNode Node
    {
        // With no node assigned, each read returns a new TortaNexNode that is never stored, so
        // changes made to it are lost.
        get => _node ?? new TortaNexNode();
        set => _node = value;
    }

    /// <inheritdoc/>
    public NetworkStream Stream { get; set; }

    /// <inheritdoc/>
    public int PingCounter { get; set; }

    /// <inheritdoc/>
    public int PingCounterMax { get; set; } = 3;

    /// <inheritdoc/>
    public int PingSleepTimer { get; set; } = 2000;

    /// <inheritdoc/>
    public int FileServerClientId { get; set; }

    /// <inheritdoc/>
    public bool ReadyForFile { get; set; }

    /// <inheritdoc/>
    public bool MessageSent { get; set; }

    /// <inheritdoc/>
    public GameSession GameSession { get; set; } = new GameSession();

    /// <inheritdoc/>
    public MessageEncrypt MessageEncrypt { get; set; }

    /// <inheritdoc/>
    public string SessionKey { get; set; } = "";

    /// <inheritdoc/>
    public bool UseEncryption { get; set; } = false;

    /// <inheritdoc/>
    public string ConnectionVersion { get; set; } = "0.0.0.1";

    /// <inheritdoc/>
    public string MinConnectionAllowedVersion { get; } = "0.0.0.0";

    private readonly string _minEncryptionVersion = "0.9.11.0";

    /// <inheritdoc/>
    public bool UseIonVideoPlayback { get; set; } = false;

    /// <inheritdoc/>
    public bool IsConnected => _client?.Connected ?? false;

	/// <summary>
	/// Constructor
	/// </summary>
	public Client() : this(null, 0, default)
    {
    }

	/// <summary>
	/// Determines if current client's version does allows encrypted messages
	/// </summary>
	/// <returns></returns>
	public bool AllowEncryption()
    {
        return CompareVersion(_minEncryptionVersion);
    }

    /// <summary>
    /// Determines if current client's version does not impact default behavior
    /// </summary>
    /// <returns></returns>
    public bool AllowConnection()
    {
        return CompareVersion(MinConnectionAllowedVersion);
    }

    private bool CompareVersion(string min)
    {
		// Starting at true means equal versions, and version strings with different part counts,
		// are both allowed.
		bool rValue = true;

		string[] minParts = min.Split('.');
		string[] versionParts = ConnectionVersion.Split('.');

		// This assumes major, minor, patch, build
		if (minParts.Length == versionParts.Length)
		{
			for (int i = 0; i < minParts.Length; i++)
			{
				int minVersion = int.Parse(minParts[i]);
				int currentVersion = int.Parse(versionParts[i]);

				if (minVersion == currentVersion)
				{
					continue;
				}
				else if (currentVersion < minVersion)
				{
					rValue = false;
					break;
				}
				else if (currentVersion > minVersion)
				{
					// A higher part decides at once, so later lower parts are ignored.
					break;
				}
			}
		}

        return rValue;
    }
}
