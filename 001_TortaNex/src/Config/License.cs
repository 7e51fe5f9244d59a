namespace TortaNex.Config
{
    /// <summary>
    /// A game licence held in the licence store. An empty DevKey means no licence.
    /// </summary>
    public class License
    {
        public string DevKey { get; set; } = "";

        public int GameID { get; set; }
    }
}
