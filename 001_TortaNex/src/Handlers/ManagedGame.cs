/*
 * Describes one game to watch for by its process name, with its game id and default FOV offset.
 * IsRunning is the only value that can change after construction.
 */
namespace TortaNex.Handlers
{
    /// <summary>
    /// A game whose process ManagedGames watches for.
    /// </summary>
    internal class ManagedGame
    {
        public string Name { get; }

        public string ProcessName { get; }

        public int GameID { get; }

        public float FOVOffsetDefault { get; }

        public bool IsRunning { get; set; }

        public ManagedGame(string name, string processName, int gameId, float fovOffsetDefault)
        {
            Name = name;
            ProcessName = processName;
            GameID = gameId;
            FOVOffsetDefault = fovOffsetDefault;
        }
    }
}
