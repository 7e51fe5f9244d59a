namespace TortaNex.Clients
{
    /// <summary>
    /// The version of one application that the cloud dashboard targets for a sim.
    /// </summary>
    public class CloudVersionInfo
    {
        public int SimID { get; set; }

        public string Product { get; set; } = "";

        public string Version { get; set; } = "";
    }
}
