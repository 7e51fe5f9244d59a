namespace TortaNex.Server
{
    /// <summary>
    /// One game's session on this sim, from the cloud's authentication of the game to the
    /// client's disconnect; times are Unix milliseconds.
    /// </summary>
    public class GameSession
    {
        public int SessionID { get; set; }

        public int GameID { get; set; }

        public int SimID { get; set; }

        public long TimeStart { get; set; }

        public long TimeEnd { get; set; }
    }
}
